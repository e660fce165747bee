/*
 * Edits one security domain entry in a dialog. The Domain setter loads the entry into the fields.
 * Save validates the input, rejects names already used by other entries in Domains, resolves the
 * name through DNS, and probes it first as a domain and then as a machine. It then writes the
 * edited values back into that same object and closes. Other outcomes are also left on shared
 * state: Cancel is true after Cancel, and UniqueID is -1 after a confirmed delete.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using CaldeTia.DataModel;
using CaldeTia.DataStore.Model;
using CaldeTia.Localization;

namespace ServerRegistration
{
	public partial class DomainDetail : Window
	{
		private UserDomain _Domain;

		public DomainDetail()
		{
			InitializeComponent();

			_saveButton.Click += OnSaveButtonClick;
			_cancelButton.Click += OnCancelButtonClick;
			_useListCredentials.Click += OnListCredentialsClick;
			_deleteButton.Click += OnDeleteButtonClick;


			LocalizationManager.Instance.Localize(this);
		}

		public Boolean Cancel { get; set; }

		public UserDomain Domain
		{
			get { return _Domain; }
			set
			{
				_Domain = value;
				// An unnamed entry gets no Delete button; Hidden keeps the button's layout space
				// reserved.
				if (String.IsNullOrEmpty(_Domain.Name))
				{
					_deleteButton.Visibility = Visibility.Hidden;
				}
				_defaultDomain.IsChecked = _Domain.Default;
				_domainName.Text = _Domain.Name;
				_userName.Text = _Domain.ListUserName;
				_Password.Password = UserDomain.DoHash(_Domain);
				if (!String.IsNullOrEmpty(_userName.Text))
				{
					_useListCredentials.IsChecked = true;
				}
				// Called with null arguments so the user and password fields are enabled to match
				// the checkbox just set; the handler ignores both arguments.
				OnListCredentialsClick(null, null);
			}
		}

		public List<UserDomain> Domains { get; set; }

		/// <summary>
		/// Index is this entry's position in Domains and is excluded from the duplicate check, so
		/// an entry never clashes with itself.
		/// </summary>
		public Int32 Index { get; set; }

		private void OnDeleteButtonClick(Object sender, RoutedEventArgs e)
		{
			if (System.Windows.Forms.MessageBox.Show(null, "Are you sure you want to delete '" + Domain.Name + "'?", "CaldeTia Configuration - Delete Domain", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
			{
				return;
			}
			// Deletion is signalled by marking the shared entry with UniqueID -1, not through
			// Cancel.
			Domain.UniqueID = -1;
			this.Close();
		}

		private void OnCancelButtonClick(Object sender, RoutedEventArgs e)
		{
			this.Cancel = true;
			this.Close();
		}

		private void OnSaveButtonClick(Object sender, RoutedEventArgs e)
		{
			_domainName.ToolTip = String.Empty;

			// Checks run in order and stop at the first failure, each painting its own field
			// through UpdateError.
			if (this.UpdateError(_domainName, String.IsNullOrEmpty(_domainName.Text)))
				return;
			if (_useListCredentials.IsChecked.Value)
			{
				if (this.UpdateError(_userName, String.IsNullOrEmpty(_userName.Text)))
					return;
			}
			else
				UpdateError(_userName, false);

			// Names compare case-insensitively, but only the typed text is trimmed. With Domains
			// holding "Corp" at 0 and Index 1, typing " corp " is flagged as a duplicate; with
			// Index 0 the same text passes.
			for (Int32 iCounter = 0; iCounter < this.Domains.Count; iCounter++)
			{
				if (this.Domains[iCounter].Name.ToLower() == _domainName.Text.Trim().ToLower() && iCounter != this.Index)
				{
					UpdateError(_domainName, true);
					return;
				}
			}

			_mainTitle.Text = "Resolving name...";
			// Pumps the dispatcher at Background priority so the new title is drawn before the
			// blocking DNS lookup below.
			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
			try
			{
				// The result is discarded; only a failure matters, and its message goes into the
				// field's tooltip.
				System.Net.Dns.GetHostEntry(_domainName.Text);
			}
			catch (Exception ex)
			{
				_mainTitle.Text = "Edit Security Domain";
				UpdateError(_domainName, true);
				_domainName.ToolTip = ex.Message;
				return;
			}

			// The access checks use the edited values; Domain takes them only once a check passes,
			// so a failed check or a cancel leaves the caller's entry as it was.
			String name = _domainName.Text.Trim();
			String listUserName = _useListCredentials.IsChecked.Value ? _userName.Text : String.Empty;
			try
			{
				// Constructing the context and a user searcher is the whole test, since nothing is
				// queried; getting this far marks the entry as a domain.
				using (var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, name, listUserName, _Password.Password))
				using (var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.UserPrincipal(context)))
				{ }
				this.Domain.IsDomain = true;
			}
			catch
			{
				// If the domain context fails, the name is tried as a machine context, with the list
				// credentials when they are used, and an entry that passes it is stored as a machine.
				try
				{
					using (var context = _useListCredentials.IsChecked.Value ? new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine, name, listUserName, _Password.Password) : new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Machine, name))
					using (var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(new System.DirectoryServices.AccountManagement.UserPrincipal(context)))
					{ }
					this.Domain.IsDomain = false;
				}
				catch
				{
					UpdateError(_domainName, true);
					_domainName.ToolTip = "Cannot access domain " + name;
					_mainTitle.Text = "Edit Security Domain";
					return;
				}
			}

			this.Domain.Name = name;
			if (_useListCredentials.IsChecked.Value)
			{
				this.Domain.ListUserName = _userName.Text;
				// The hash is taken after Name and ListUserName are assigned, so GetHash receives
				// the entry with its edited values.
				this.Domain.Hash = UserDomain.GetHash(this.Domain, _Password.Password);
			}
			else
			{
				this.Domain.ListUserName = String.Empty;
				this.Domain.Hash = String.Empty;
			}
			this.Domain.Default = _defaultDomain.IsChecked.Value;

			this.Close();
		}

		private void OnListCredentialsClick(Object sender, RoutedEventArgs e)
		{
			_userName.IsEnabled = _Password.IsEnabled = _useListCredentials.IsChecked.Value;
		}
		/// <summary>
		/// Paints the field light red or white and returns the flag, so a caller can mark a field
		/// and test the result in one expression.
		/// </summary>
		private Boolean UpdateError(TextBox target, Boolean isonerror)
		{
			if (isonerror)
			{
				target.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 150, 150));
			}
			else
			{
				target.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
			}

			return isonerror;
		}
	}
}
