using System;

namespace ZentaVik.Settings
{
    /// <summary>
    /// This class is used to deliver additional information about the DiagnoseReport
    /// </summary>
    public class DidItWorkEventArgs : EventArgs
    {

        /// <summary>
        /// Gets a value indicating whether this <see cref="DidItWorkEventArgs"/> has been replied.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has been replied; otherwise, <c>false</c>.
        /// </value>
        public bool HasBeenReplied { get; set; }
    }
}
