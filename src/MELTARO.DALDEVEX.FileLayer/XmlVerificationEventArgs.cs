using System;

namespace MELTARO.DALDEVEX.FileLayer
{
    /// <summary>
    /// Result of verifying the signed master file (regmain.xml) of a register.
    /// </summary>
    public class XmlVerificationEventArgs : EventArgs
    {
        /// <summary>
        /// All three values are fixed here; the private setters keep handlers from changing them.
        /// </summary>
        public XmlVerificationEventArgs(string fileName, bool isValid, string reason)
        {
            FileName = fileName;
            IsValid = isValid;
            Reason = reason;
        }

        public string FileName { get; private set; }

        public bool IsValid { get; private set; }

        public string Reason { get; private set; }
    }
}
