using System;
using System.Runtime.Serialization;

namespace ESE
{
    /// <summary>
    /// ESE returned and error
    /// </summary>
    [Serializable]
    public class JetException : Exception
    {
        /// <summary>
        /// Engine return code kept as passed in; ErrorCode hands it back unchanged.
        /// </summary>
        private int returnCode;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="JetException"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="retCode">The ret code.</param>
        public JetException(string msg, int retCode)
            : base(string.Format("{0} {1}", msg, ESE_Engine.JetErrorMessage(retCode)))
        {
            // The message already carries the engine's own text for retCode after msg, so callers
            // can switch on ErrorCode rather than parse Message.
            returnCode = retCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JetException"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="retCode">The ret code.</param>
        /// <param name="innerException">The inner exception.</param>
        public JetException(string msg, int retCode, Exception innerException)
            : base(string.Format("{0} {1}", msg, ESE_Engine.JetErrorMessage(retCode)), innerException)
        {
            returnCode = retCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JetException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected JetException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            returnCode = info.GetInt32("returnCode");
        }

        /// <summary>
        /// Saves the return code with the exception, so that ErrorCode survives remoting.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("returnCode", returnCode);
        }
        #endregion

        #region Properties
        /// <summary>
        /// return code as negative number.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode
        {
            get
            {
                return returnCode;
            }
        }

        /// <summary>
        /// Gets a value indicating whether error is fatal.
        /// </summary>
        /// <value><c>true</c> if error fatal; otherwise, <c>false</c>.</value>
        public bool Fatal
        {
            get
            {
                // Zero and positive codes are never fatal, whatever their value, so only negative
                // codes reach the switch.
                if (returnCode >= 0) return false;
                // Each listed negative code yields true; adding a fatal code means adding a case
                // here, and any code left out falls through to false.
                switch (returnCode)
                {
                    case -1018:
                        return true;

                    // Database corrupted

                    case -1206:
                        return true;

                    // Badly formatted database page
                    case -1216:
                        return true;

                    // Near-end of database file reached without finding a valid last backup set
                    case -1852:
                        return true;

                    // Backup restored with missing log files
                    case -1414:
                        return true;

                    // Cached database file header is different from that in use by the engine
                    case -1413:
                        return true;

                    // Version store out of memory (increase MaxVerPages)
                    case -1101:
                        return true;

                    // Out of database page buffer cache
                    case -1014:
                        return true;

                    // Unable to initialize Extensible Storage Engine Utility class
                    case -1090:
                        return true;
                }
                // Any other negative code is treated as recoverable.
                return false;
            }
        }

        /// <summary>
        /// there is issue in searchbase
        /// </summary>
        public bool SearchIssue
        {
            get
            {
                // Only -1601 and -1603 count as lookup problems; there is no sign check, and a
                // code can never be both fatal and a search issue with the current lists.
                switch (returnCode)
                {
                    case -1601:
                        return true;
                    case -1603:
                        return true;
                }
                // Every other code, including zero, is not a search issue.
                return false;
            }
        }
        #endregion
    }
}
