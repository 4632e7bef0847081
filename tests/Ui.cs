using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaRix.Tests
{
    /// <summary>
    /// Runs test code on an STA thread as the program's UI thread, answers the modal dialogs the
    /// code opens, and reaches the form's private members.
    /// </summary>
    internal static class Ui
    {
        public static void Run(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Answers each modal dialog opened from now on with the next answer (the last one
        /// repeats), and records the text each one showed.
        /// </summary>
        public static Dialogs Answer(params DialogResult[] answers)
        {
            return new Dialogs(answers);
        }

        /// <summary>
        /// Pumps messages, idling the form as the message loop does, until the condition holds.
        /// </summary>
        public static void PumpUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Application.RaiseIdle(EventArgs.Empty);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// A new file in a folder of its own, so a file dialog opened on it lists one file.
        /// </summary>
        public static string TempFile(byte[] data)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "image.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        public static T Get<T>(object target, string name)
        {
            return (T)Field(target, name).GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string name, object value)
        {
            Field(target, name).SetValue(target is Type ? null : target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            foreach (MethodInfo method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                if (method.Name == name && method.GetParameters().Length == args.Length)
                {
                    return method.Invoke(target is Type ? null : target, args);
                }
            }
            throw new MissingMethodException(type.Name, name);
        }

        private static FieldInfo Field(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        }

        public sealed class Dialogs : IDisposable
        {
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            private readonly DialogResult[] answers;
            private readonly List<Form> seen = new List<Form>();

            public readonly List<string> Texts = new List<string>();

            public Dialogs(DialogResult[] answers)
            {
                this.answers = answers;
                timer.Tick += OnTick;
                timer.Start();
            }

            private readonly List<Form> answered = new List<Form>();

            /// <summary>
            /// A dialog is answered a tick after it was first seen: Mono's file dialog deadlocks
            /// when closed while it still lists its folder.
            /// </summary>
            private void OnTick(object sender, EventArgs e)
            {
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    if (!form.Modal || !form.Visible || answered.Contains(form))
                    {
                        continue;
                    }
                    if (!seen.Contains(form))
                    {
                        seen.Add(form);
                        FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Texts.Add(message != null ? (string)message.GetValue(form) : form.Text);
                        return;
                    }
                    answered.Add(form);
                    DialogResult answer = answers[Math.Min(answered.Count, answers.Length) - 1];
                    timer.Stop();
                    if (answer == DialogResult.OK && form.AcceptButton != null)
                    {
                        form.AcceptButton.PerformClick();
                    }
                    else
                    {
                        form.DialogResult = answer;
                    }
                    timer.Start();
                    return;
                }
            }

            public void Dispose()
            {
                timer.Dispose();
            }
        }
    }
}
