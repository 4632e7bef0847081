/*
 * Event argument types for reporting progress and errors. Each type holds values given to its
 * constructor behind private setters, so subscribers can only read them. ProgressEventArgs pairs a
 * task kind with a float progress value. ErrorEventArgs pairs an error kind with a description
 * text.
 */
using System;
using System.Runtime.CompilerServices;

namespace RallaRix
{
    public class ProgressEventArgs : EventArgs
    {
        public enum TaskType
        {
            /// <summary>
            /// This is the only member, so every ProgressEventArgs carries GenerateSequence.
            /// </summary>
            GenerateSequence
        }

        private TaskType taskTypeValue;

        public TaskType taskType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return taskTypeValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                taskTypeValue = value;
            }
        }
        /// <summary>
        /// Stored exactly as passed; no range is checked or clamped.
        /// </summary>
        private float progressValue;

        public float progress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return progressValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                progressValue = value;
            }
        }

        /// <summary>
        /// These are the only assignments to the values, so they cannot change after construction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProgressEventArgs(TaskType taskType, float progress)
        {
            this.taskType = taskType;
            this.progress = progress;
        }
    }

    public class ErrorEventArgs : EventArgs
    {

        public enum ErrorType
        {
            /// <summary>
            /// This is the only member, so every ErrorEventArgs carries GeneralError.
            /// </summary>
            GeneralError
        }

        private ErrorType typeValue;

        public ErrorType type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return typeValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                typeValue = value;
            }
        }

        /// <summary>
        /// Not checked for null or empty; stored exactly as passed.
        /// </summary>
        private string descriptionValue;
        public string description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return descriptionValue;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                descriptionValue = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorEventArgs(ErrorType errorType, string errorDescription)
        {
            type = errorType;
            description = errorDescription;
        }
    }
}
