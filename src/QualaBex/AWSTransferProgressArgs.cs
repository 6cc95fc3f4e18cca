/*
 * Carries a transfer's progress to event handlers as a percentage and a status code, plus the
 * exception when one ended the transfer.
 */
using System;
using System.Runtime.CompilerServices;

namespace QualaBex
{
	internal class AWSTransferProgressArgs : EventArgs
	{
        private int perc;
        private int status;
        private Exception ex;
        public int PercentDone
        {
            get
            {
                return this.perc;
            }
        }

        public int Status
        {
            get
            {
                return this.status;
            }
        }

        public Exception AsyncException
        {
            get
            {
                return this.ex;
            }
        }

        /// <summary>
        /// Building from an exception marks the transfer finished at 100 percent with status 3; the
        /// other constructor leaves the exception null.
        /// </summary>
        public AWSTransferProgressArgs(Exception ex)
        {
            this.perc = 100;
            this.status = 3;
            this.ex = ex;
        }

        public AWSTransferProgressArgs(int perc, int state)
        {
            this.perc = perc;
            this.status = state;
        }
    }
}
