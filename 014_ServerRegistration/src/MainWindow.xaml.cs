/*
 * Runs a linear wizard. Once the window loads, it builds the ordered step list and shows the first
 * step, and Next and Back call Move with the current and target indices. Move lets a forward move
 * proceed only if the current step reports IsValid, waiting on steps that leave asynchronously. It
 * then places the target step's control in the content border, skips steps that allow it, and sets
 * the buttons from CanLeave and CanMoveNext. _stepIndex is the shared cursor, -1 until the first
 * step is shown, and moving past the last step ends the process.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using ServerRegistration.Controls;

using CaldeTia.Localization;

namespace ServerRegistration
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private List<IWizardStep> _configuratorSteps = new List<IWizardStep>();
		private Int32 _stepIndex = -1;

		public MainWindow()
		{
			InitializeComponent();

			InitializeEvents();

			LocalizationManager.Instance.Initialize();
			LocalizationManager.Instance.Localize(this);
		}

		private void InitializeSteps()
		{
			// List order is the page order, and Move addresses steps only by index.
			_configuratorSteps.Add(new Welcome().Initialize());
			_configuratorSteps.Add(new Register().Initialize());
			_configuratorSteps.Add(new Licenses().Initialize());
			_configuratorSteps.Add(new ConfigMode().Initialize());
			_configuratorSteps.Add(new InstanceNaming().Initialize());
			_configuratorSteps.Add(new Configure().Initialize());
			_configuratorSteps.Add(new Storage().Initialize());
			_configuratorSteps.Add(new Security().Initialize());
			_configuratorSteps.Add(new SecurityAdmin().Initialize());
			_configuratorSteps.Add(new Email().Initialize());
			_configuratorSteps.Add(new ProxyConfig().Initialize());
			_configuratorSteps.Add(new Results().Initialize());
			_configuratorSteps.Add(new Done().Initialize());

			// Only the steps at indices 2 and 3 can refresh the buttons while shown, through
			// OnWizardStepStateChanged.
			_configuratorSteps[2].ContentStateChanged += OnWizardStepStateChanged;
			_configuratorSteps[3].ContentStateChanged += OnWizardStepStateChanged;
		}

		private void InitializeEvents()
		{
			_cancelButton.Click += delegate
			{
				LocalizationManager.Instance.ShutDown();
				JustEnd();
			};

			_nextButton.Click += delegate
			{
				this.Move(_stepIndex, _stepIndex + 1);
			};

			_backButton.Click += delegate
			{
				this.Move(_stepIndex, _stepIndex - 1);
			};

			_backButton.Visibility = System.Windows.Visibility.Hidden;

			this.Loaded += (s, e) =>
			{
				// Steps are built on Loaded rather than in the constructor; Move(-1, 0) then shows
				// step 0 with no validation.
				InitializeSteps();
				this.Move(-1, 0);
			};
		}

		private void Move(Int32 current, Int32 next)
		{
			// Only forward moves from a shown step are validated; Back and the first display pass
			// straight through.
			if (current != -1 && next > current)
			{
				if (!_configuratorSteps[current].IsValid)
				{
					return;
				}
				if (_configuratorSteps[current].AsyncLeave)
				{
					_configuratorSteps[current].Leave();
					_nextButton.IsEnabled = false;
					_backButton.IsEnabled = false;
					_cancelButton.IsEnabled = false;
					// Keeps pumping the dispatcher, with the buttons disabled, until the step
					// reports AsyncDone, so the window keeps rendering during the wait.
					while (!_configuratorSteps[current].AsyncDone)
					{
						DoEvents();
					}
					// A step that is invalid after leaving stays current, and the buttons return
					// to what its flags allow.
					if (!_configuratorSteps[current].IsValid)
					{
						_nextButton.IsEnabled = _configuratorSteps[current].CanMoveNext && _configuratorSteps[current].CanLeave;
						_backButton.IsEnabled = _configuratorSteps[current].CanLeave;
						_cancelButton.IsEnabled = _configuratorSteps[current].CanLeave;
						return;
					}
				}
			}
			// Moving past the last step, as Close on the final page does, ends the process.
			if (next >= _configuratorSteps.Count)
			{
				LocalizationManager.Instance.ShutDown();
				JustEnd();
				return;
			}
			_stepIndex = next;
			DoEvents();
			_nextButton.IsEnabled = false;
			_backButton.IsEnabled = false;
			DoEvents();
			System.Windows.Controls.UserControl urc = _configuratorSteps[_stepIndex].GetControl();
			// The control stays hidden until it is known not to be skipped, so a skipped page is
			// never drawn.
			urc.Visibility = Visibility.Hidden;
			urc.Background = null;
			_contentBorder.Child = urc;
			((IWizardStep)_contentBorder.Child).Display();
			// A skippable step passes the move one further in the same direction. This call
			// returns only when the skipped step reports IsValid, meaning the recursive Move has
			// already shown another page. Otherwise it falls through and shows this step; for
			// example, a refused forward move returns early at the validity check, leaving
			// _stepIndex here.
			if (_configuratorSteps[_stepIndex].CanSkip)
			{
				if (current < next)
				{
					this.Move(next, next + 1);
					if (_configuratorSteps[next].IsValid)
					{
						return;
					}
				}
				else
				{
					this.Move(next, next - 1);
					if (_configuratorSteps[next].IsValid)
					{
						return;
					}
				}
			}
			urc.Visibility = Visibility.Visible;
			_cancelButton.IsEnabled = _configuratorSteps[_stepIndex].CanLeave;
			// A step that blocks leaving drives navigation itself through these three events.
			if (!_configuratorSteps[_stepIndex].CanLeave)
			{
				_configuratorSteps[_stepIndex].ContentRequiresNext += this.OnContentRequiresNext;
				_configuratorSteps[_stepIndex].ContentRequiresQuit += this.OnContentRequiresQuit;
				_configuratorSteps[_stepIndex].ContentHasFailed += this.OnContentHasFailed;
			}
			_nextButton.IsEnabled = _stepIndex < _configuratorSteps.Count && _configuratorSteps[_stepIndex].CanLeave && _configuratorSteps[_stepIndex].CanMoveNext;
			_backButton.IsEnabled = _stepIndex > 0 && _configuratorSteps[_stepIndex].CanLeave;
			// Once Back is enabled it becomes visible, and it is hidden again only on step 0.
			if (_backButton.IsEnabled)
			{
				_backButton.Visibility = Visibility.Visible;
			}
			else if (_stepIndex == 0)
			{
				_backButton.Visibility = Visibility.Hidden;
			}

			// The last step turns Next into an enabled Close button, which moves past the end once
			// the step is valid.
			if (_stepIndex == _configuratorSteps.Count - 1)
			{
				_nextButton.IsEnabled = true;
				_nextButton.Content = LocalizationManager.Instance["Close"];
				_backButton.Visibility = Visibility.Hidden;
				_cancelButton.Visibility = Visibility.Hidden;
			}
		}

		private void OnContentHasFailed(Object sender, EventArgs e)
		{
			// A failed step leaves Cancel as the only usable button.
			_nextButton.Visibility = Visibility.Hidden;
			_backButton.Visibility = Visibility.Hidden;
			_cancelButton.IsEnabled = true;
		}

		private void OnContentRequiresQuit(Object sender, EventArgs e)
		{
			_nextButton.IsEnabled = false;
			_backButton.IsEnabled = false;
		}

		private void OnContentRequiresNext(Object sender, EventArgs e)
		{
			this.Move(_stepIndex, _stepIndex + 1);
		}

		public static void DoEvents()
		{
			// Invoking an empty action at Background priority from the UI thread returns only
			// after queued work of higher priority, such as input and rendering, has run.
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
		}

		private void OnWindowLeftButtonDown(Object sender, MouseButtonEventArgs e)
		{
			// Dragging starts only from a left press in the top 32 pixels of the window.
			if (e.GetPosition(this).Y > 32 || e.ButtonState != MouseButtonState.Pressed)
			{
				return;
			}
			this.DragMove();
		}

		private void JustEnd()
		{
			Application.Current.Shutdown();
			// Exit follows Shutdown so the process ends at once instead of waiting for the
			// dispatcher to wind down.
			System.Environment.Exit(0);
		}

		private void OnWizardStepStateChanged(Object sender, EventArgs e)
		{
			// The sender must be the step itself, and its flags set all three buttons.
			IWizardStep wizardStep = (IWizardStep)sender;
			_nextButton.IsEnabled = wizardStep.CanMoveNext && wizardStep.CanLeave;
			_backButton.IsEnabled = wizardStep.CanLeave;
			_cancelButton.IsEnabled = wizardStep.CanLeave;
		}
	}
}
