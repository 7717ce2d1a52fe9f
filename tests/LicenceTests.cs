/*
 * Starts the app through Program.Main with no licence file and with an unreadable one. The tests
 * check what the activation dialog shows and that refused keys leave no licence file behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MukatabatApp.Tests
{
    // The licence check and the activation dialog, through Program.Main as a user starts it.
    public class LicenceTests
    {
        /// <summary>
        /// Licence path under the roaming application data folder. Its folder also holds the Logs
        /// directory read below.
        /// </summary>
        static readonly string LicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MukatabatApp", "license.lic");

        static List<string> RunMain(Action<Form> answer) => Ui.Run(() => Ui.Call(typeof(Program), "Main"), answer);

        [Fact]
        public void NoLicence_OpensActivationWithMachineId_AndABadFileIsDeleted()
        {
            File.Delete(LicenseFile);
            string machineIdShown = null;
            // Reads the machine id label, then closes the dialog so Main can return.
            RunMain(f => { machineIdShown = Ui.Get<Label>(f, "lblMachineId").Text; f.Close(); });
            Assert.Contains(Program.GetMachineId(), machineIdShown);
            string log = Path.Combine(Path.GetDirectoryName(LicenseFile), "Logs", $"AppLog_{DateTime.Now:yyyy-MM-dd}.txt");
            Assert.Contains("=== بدء تشغيل برنامج Mukatabat App ===", File.ReadAllText(log));

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
            File.WriteAllText(LicenseFile, "not a licence");
            // An unreadable licence must be deleted and lead to the same single activation dialog
            // as a missing one.
            var captions = RunMain(f => f.Close());
            Assert.False(File.Exists(LicenseFile));
            Assert.Equal(new[] { "تفعيل البرنامج - Mukatabat App" }, captions);
        }

        [Fact]
        public void Activation_RefusesAnEmptyAndAnInvalidKey()
        {
            File.Delete(LicenseFile);
            var captions = RunMain(f =>
            {
                Ui.Click(f, "btnActivate");
                // A well-formed Base64 key that must still be refused, like the empty click before
                // it.
                Ui.Get<TextBox>(f, "txtLicenseKey").Text = Convert.ToBase64String(new byte[48]);
                Ui.Click(f, "btnActivate");
                f.Close();
            });
            Assert.Equal(new[] { "تفعيل البرنامج - Mukatabat App", "تنبيه", "ترخيص غير صالح" }, captions);
            Assert.False(File.Exists(LicenseFile));
        }
    }
}
