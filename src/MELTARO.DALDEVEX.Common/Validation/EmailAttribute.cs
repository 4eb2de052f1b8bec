using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace MELTARO.DALDEVEX.Common.Validation
{
    /// <summary>
    /// Validation for a attribute to check if the input is a correct email address
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EmailAttribute : ValidationAttribute
    {
        #region University of Texas email validation
        /// <summary>
        /// The regex is built with IgnoreCase, so upper-case letters pass as well. \z anchors at
        /// the very end, so a trailing newline fails, which a plain $ would let through.
        /// </summary>
        private const string EmailRegExSimple = @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+(?:[A-Za-z]{2}|com|org|net|edu|gov|mil|biz|info|mobi|name|aero|asia|jobs|museum)\b\z";
        #endregion

        #region Attribute parameter
        /// <summary>
        /// If true the null value will be accepted as valid result otherwise not
        /// </summary>
        private readonly bool _allowEmpty;
        #endregion
        #region Object
        /// <summary>
        /// Dumb constructor
        /// </summary>
        public EmailAttribute() : this(false)
        {}
        #endregion
        #region Fields
        /// <summary>
        /// Precompiled regular expression to speedup validation for configuration parameter
        /// </summary>
        private readonly Regex _precompiledRegex = new Regex(EmailRegExSimple, RegexOptions.IgnoreCase);
        #endregion
        #region Parameterconstructor
        /// <summary>
        /// allowEmpty decides the result for both null and whitespace-only values. Text that is
        /// present is always checked against the regex.
        /// </summary>
        public EmailAttribute(bool allowEmpty)
        {
            _allowEmpty = allowEmpty;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Retrieves the part of the attribute parameter describing if an empty value will be valid input
        /// </summary>
        public bool AllowEmpty
        {
            get { return _allowEmpty; }
        }
        #endregion
        #region Validation
        /// <summary>
        /// Validates the attribute variable
        /// </summary>
        /// <param name="value">input object parameter</param>
        /// <returns>true if value represents a valid email otherwise not</returns>
        public override bool IsValid(object value)
        { 
            if (value == null)
            {
                return AllowEmpty;
            }
            // Values that are not strings are validated through their ToString() text.
            string stringValue = value.ToString();
            // Whitespace-only input counts as empty, so "   " follows AllowEmpty and never reaches
            // the regex.
            if (string.IsNullOrWhiteSpace(stringValue))
            {
                return AllowEmpty;
            }
            return _precompiledRegex.IsMatch(stringValue);
        }
        #endregion
    }
}
