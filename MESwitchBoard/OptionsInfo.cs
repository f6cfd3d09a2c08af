/*
 * Holds the four changes a run can request, each as an int. A value of -1 means no change;
 * Operations treats 1 as enable or perform and other values as the opposite case.
 */
namespace MESwitchBoard
{
    public class OptionsInfo
    {
        private int m_EnableDebugLogging = -1;
        private int m_ClearDebugLogs = -1;
        private int m_KeepEmailCopy = -1;
        private int m_EnableMEProcessing = -1;

        public int EnableDebugLogging
        {
            set { m_EnableDebugLogging = value; }
            get { return m_EnableDebugLogging; }
        }
        public int ClearDebugLogs
        {
            set { m_ClearDebugLogs = value; }
            get { return m_ClearDebugLogs; }
        }
        public int KeepEmailCopy 
        {
            set { m_KeepEmailCopy = value; }
            get { return m_KeepEmailCopy; }
        }
        public int EnableMEProcessing
        {
            set { m_EnableMEProcessing = value; }
            get { return m_EnableMEProcessing; }
        }
        /// <summary>
        /// Puts every option back to -1, so Operations starts no worker until options are set
        /// again.
        /// </summary>
        public void ResetValues()
        {
            m_EnableDebugLogging = -1; 
            m_ClearDebugLogs = -1; 
            m_KeepEmailCopy = -1;
            m_EnableMEProcessing = -1;
        }
    }
}
