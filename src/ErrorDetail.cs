using System;

namespace DDEngine
{
    /// <summary>
    /// Structure used to return error status from various functions
    /// </summary>
    public class ErrorDetail
    {
        /// <summary>
        /// Initialize the ErrorDetail object
        /// </summary>
        public ErrorDetail()
        {
            // A new instance reports success until a caller sets it otherwise, so routines only
            // need to touch it on failure.
            bIsSuccess = true;
            // A null message pairs with success; callers should read it only when bIsSuccess is
            // false.
            strErrorMessage = null;
        }

        /// <summary>
        /// Did the sub-routine succeed?
        /// </summary>
        public bool bIsSuccess { get; set; }

        /// <summary>
        /// If there was a failure, the error message is provided in this Property.
        /// </summary>
        public String strErrorMessage { get; set; }
    }
}
