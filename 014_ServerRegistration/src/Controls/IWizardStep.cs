/*
 * Declares what a wizard page provides: events that ask the host to advance, quit, fail or refresh
 * its buttons, flags the host reads to gate navigation, and calls to build, show and leave it.
 */
using System;
using System.Windows.Controls;

namespace ServerRegistration.Controls
{
	public interface IWizardStep
	{
		event EventHandler ContentRequiresNext;

		event EventHandler ContentRequiresQuit;

		event EventHandler ContentHasFailed;

		event EventHandler ContentStateChanged;

		#region public properties
		Boolean CanMoveNext
		{
			get;
		}

		Boolean CanLeave
		{
			get;
		}

		Boolean IsValid
		{
			get;
		}

		Boolean CanSkip
		{
			get;
		}
		#endregion

		Boolean AsyncLeave
		{
			get;
		}

		Boolean AsyncDone
		{
			get;
		}


		IWizardStep Initialize();

		UserControl GetControl();

		void Display();

		void Leave();
	}
}
