using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MukatabatApp.Tests
{
    // Drives the program's forms as a user would: a Windows Forms timer answers each modal dialog.
    static class Ui
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>Runs act; each modal dialog that opens meanwhile is handed to answer, a message box is
        /// closed. Returns the captions of the dialogs in the order they opened.</summary>
        public static List<string> Run(Action act, Action<Form> answer = null)
        {
            var captions = new List<string>();
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && seen.Add(f)).ToList())
                    {
                        captions.Add(f.Text);
                        bool messageBox = f.GetType().Name == "MessageBoxForm";
                        f.BeginInvoke((Action)(() => { if (messageBox || answer == null) f.Close(); else answer(f); }));
                    }
                };
                timer.Start();
                act();
            }
            return captions;
        }

        public static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

        public static object Call(object o, string method, params object[] args) =>
            (o as Type ?? o.GetType()).GetMethod(method, Any).Invoke(o is Type ? null : o, args);

        public static void Click(object form, string button) => Get<Button>(form, button).PerformClick();
    }
}
