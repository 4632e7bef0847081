using System;
using System.Runtime.CompilerServices;

namespace RallaRix
{
    /// <summary>
    /// Reports progress of a long-running task; values are set only through the constructor, so an
    /// instance never changes after creation.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public enum TaskType
        {
            GenerateSequence
        }

        private TaskType hhEnWr2IuW;

        public TaskType taskType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return hhEnWr2IuW;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                hhEnWr2IuW = value;
            }
        }
        private float fh7nHSTxPw;

        /// <summary>
        /// Passed through unchanged; no range is enforced here.
        /// </summary>
        public float progress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fh7nHSTxPw;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                fh7nHSTxPw = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProgressEventArgs(TaskType taskType, float progress)
        {
            this.taskType = taskType;
            this.progress = progress;
        }
    }

    /// <summary>
    /// Reports a failure with a type and a free-text description, both fixed at construction.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {

        public enum ErrorType
        {
            GeneralError
        }

        private ErrorType LxFnhgy92c;

        public ErrorType type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return LxFnhgy92c;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                LxFnhgy92c = value;
            }
        }

        private string R4WnESJ3Sg;
        public string description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return R4WnESJ3Sg;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                R4WnESJ3Sg = value;
            }
        }

        /// <summary>
        /// errorDescription is stored as given, including null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorEventArgs(ErrorType errorType, string errorDescription)
        {
            type = errorType;
            description = errorDescription;
        }
    }
}
