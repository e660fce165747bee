/*
 * Shows the wait cursor for the lifetime of an instance. The constructor saves
 * Mouse.OverrideCursor and sets Wait, and Dispose puts the saved cursor back. Instances nest
 * correctly when they are disposed in reverse order.
 */
using System;
using System.Windows.Input;

namespace DorraTec.Controls
{
    public class WaitCursor : IDisposable
    {
        private Cursor _previousCursor;

        public WaitCursor()
        {
            _previousCursor = Mouse.OverrideCursor;

            Mouse.OverrideCursor = Cursors.Wait;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }

        #endregion
    }
}
