/*
 * Walks the app past the licence check against a live SQL Server: saving server settings, creating
 * the database, and then adding, editing, deleting and printing contracts through the main window.
 * ServerFixture runs once for the whole test class and leaves settings saved and the database
 * created. All tests share that one database. Each test therefore picks unique names or ids, or
 * reads back only the rows it wrote.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MukatabatApp.Tests
{
    // Past the licence check, as Main goes on: the server settings are saved, then the database is made.
    // The SQL Server stand-in must run on this machine with the login below (.ci/run starts it).
    public class ServerFixture
    {
        /// <summary>
        /// Login used both by the fixture and by the settings test to reach a working server.
        /// </summary>
        public const string Server = "127.0.0.1", User = "sa", Password = "Mukatabat;2026";

        public readonly List<string> CreationCaptions;

        /// <summary>
        /// xUnit builds this fixture once before the first ServerTests test. Settings must be saved
        /// before EnsureDatabaseExists runs, because creation depends on the stored connection. The
        /// captions are kept so a test can check what the first creation showed.
        /// </summary>
        public ServerFixture()
        {
            Assert.Equal(DialogResult.OK, SaveServerSettings(Server, Password).Result);
            CreationCaptions = Ui.Run(() => Ui.Call(typeof(Program), "EnsureDatabaseExists"));
        }

        /// <summary>
        /// Fills and saves the settings form, then reads DialogResult before disposing the form. It
        /// returns that result together with the captions collected during the save click.
        /// </summary>
        public static (DialogResult Result, List<string> Captions) SaveServerSettings(string server, string password)
        {
            var form = new DatabaseSettingsForm();
            form.Show();
            Ui.Get<TextBox>(form, "txtServer").Text = server;
            Ui.Get<TextBox>(form, "txtUser").Text = User;
            Ui.Get<TextBox>(form, "txtPassword").Text = password;
            var captions = Ui.Run(() => Ui.Click(form, "btnSave"));
            var result = form.DialogResult;
            form.Dispose();
            return (result, captions);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;

        public ServerTests(ServerFixture server) => this.server = server;

        static Form1 OpenMainWindow()
        {
            Form1 form = null;
            // Opening the main window must show no dialog at all.
            Assert.Empty(Ui.Run(() => { form = new Form1(); form.Show(); }));
            return form;
        }

        /// <summary>
        /// Field text boxes are held in a dictionary keyed by column name, such as malekname or
        /// car_number.
        /// </summary>
        static TextBox Field(Form1 form, string name) => Ui.Get<Dictionary<string, TextBox>>(form, "fieldBoxes")[name];

        static PictureBox FileSlot(Form1 form, string name) => Ui.Get<Dictionary<string, PictureBox>>(form, "fileBoxes")[name];

        /// <summary>
        /// Inserts a contract straight through Entity Framework, bypassing the form, along with one
        /// empty files row. The returned entity keeps the id assigned by SaveChanges after the
        /// context is disposed.
        /// </summary>
        static mukatabat_tbl AddContract(string name, string carNumber = null)
        {
            using (var db = new mukatabatAppDBEntities())
            {
                var contract = db.mukatabat_tbl.Add(new mukatabat_tbl { malekname = name, car_number = carNumber });
                contract.files_tbl.Add(new files_tbl());
                db.SaveChanges();
                return contract;
            }
        }

        [Fact]
        public void ServerSettings_RefuseEmptyServerAndWrongPassword_StoreAGoodOneForBothReaders()
        {
            // A server name of only a space must be refused with a warning and nothing saved.
            Assert.Equal(new[] { "تنبيه" }, ServerFixture.SaveServerSettings(" ", ServerFixture.Password).Captions);
            var wrong = ServerFixture.SaveServerSettings(ServerFixture.Server, "wrong");
            Assert.Equal(new[] { "خطأ" }, wrong.Captions);
            Assert.NotEqual(DialogResult.OK, wrong.Result);

            Assert.Equal(DialogResult.OK, ServerFixture.SaveServerSettings(ServerFixture.Server, ServerFixture.Password).Result);
            string saved = Properties.Settings.Default.mukatabatAppDBEntities;
            Assert.Contains("Initial Catalog=mukatabatAppDB", saved);
            // The saved string must match in both the user settings and the configuration
            // connection strings, and it must actually connect.
            Assert.Equal(saved, ConfigurationManager.ConnectionStrings["mukatabatAppDBEntities"].ConnectionString);
            Assert.True(Program.CanConnectToDatabase(saved));
        }

        [Fact]
        public void DatabaseCreation_MakesTablesAndOneSettingsRow_Once()
        {
            // The first creation showed three dialogs. A second call shows none, so the database
            // is created only once.
            Assert.Equal(3, server.CreationCaptions.Count);
            Assert.Empty(Ui.Run(() => Ui.Call(typeof(Program), "EnsureDatabaseExists")));
            using (var db = new mukatabatAppDBEntities())
            {
                Assert.Equal(1, db.settings_tbl.Count());
                // A files row pointing at no contract must be rejected by the database's key rule.
                db.files_tbl.Add(new files_tbl { mukataba_id = -1 });
                Assert.Throws<System.Data.Entity.Infrastructure.DbUpdateException>(() => db.SaveChanges());
            }
        }

        [Fact]
        public void Contract_IsAddedWithAnImage_ShownAgain_AndChanged()
        {
            string name = "مالك " + Guid.NewGuid().ToString("N");
            string image = Path.GetTempFileName();
            // A tiny 3×2 PNG, so the bytes can be compared exactly after the round trip.
            using (var bitmap = new Bitmap(3, 2)) bitmap.Save(image, ImageFormat.Png);

            var form = OpenMainWindow();
            Ui.Click(form, "btnNew");
            Field(form, "malekname").Text = name;
            Ui.Call(form, "LoadImageFile", FileSlot(form, "cardid"), image);
            Assert.Equal(new[] { "نجح" }, Ui.Run(() => Ui.Click(form, "btnSave")));

            var again = OpenMainWindow();
            var list = Ui.Get<ListBox>(again, "lstContracts");
            var saved = list.Items.Cast<mukatabat_tbl>().Single(c => c.malekname == name);
            // The newest contract is expected first in the list.
            Assert.Same(saved, list.Items[0]);
            list.SelectedItem = saved;
            Assert.Equal(name, Field(again, "malekname").Text);
            // The image bytes come back from the database into the picture box's Tag unchanged.
            Assert.Equal(File.ReadAllBytes(image), (byte[])FileSlot(again, "cardid").Tag);

            Field(again, "car_number").Text = "12345";
            Ui.Run(() => Ui.Click(again, "btnSave"));
            using (var db = new mukatabatAppDBEntities())
            {
                var stored = db.mukatabat_tbl.Single(c => c.malekname == name);
                Assert.Equal("12345", stored.car_number);
                // Editing must update the existing files row, not add a second one.
                Assert.Single(stored.files_tbl);
                Assert.Equal(File.ReadAllBytes(image), stored.files_tbl.First().cardid);
            }
        }

        [Fact]
        public void Delete_RefusesAWrongPassword_AndTheRightOneDeletesWithFiles()
        {
            var contract = AddContract("للحذف");
            var form = OpenMainWindow();
            Ui.Get<ListBox>(form, "lstContracts").SelectedValue = contract.id;

            // A wrong password shows the password prompt and then an error. The right one, 2,
            // deletes the contract together with its files rows.
            Assert.Equal(new[] { "كلمة مرور الحذف", "خطأ" }, Ui.Run(() => Ui.Click(form, "btnDelete"), Answer("9")));
            Ui.Run(() => Ui.Click(form, "btnDelete"), Answer("2"));
            using (var db = new mukatabatAppDBEntities())
            {
                Assert.Null(db.mukatabat_tbl.Find(contract.id));
                Assert.Empty(db.files_tbl.Where(f => f.mukataba_id == contract.id));
            }
        }

        [Fact]
        public void Settings_RefuseAWrongPassword_AndTheRightOneSavesThem()
        {
            var form = OpenMainWindow();
            Assert.Equal(new[] { "كلمة مرور الإعدادات", "خطأ" }, Ui.Run(() => Ui.Click(form, "btnSettings"), Answer("9")));

            List<string> printers = null;
            var captions = Ui.Run(() => Ui.Click(form, "btnSettings"), f =>
            {
                // The first dialog is the password prompt, answered with 1. The settings dialog
                // itself is then filled in and accepted.
                if (f.Text != "الإعدادات") { Answer("1")(f); return; }
                var printer = f.Controls.OfType<ComboBox>().Single();
                printers = printer.Items.Cast<string>().ToList();
                printer.Text = "PDF";
                f.Controls.OfType<NumericUpDown>().Single().Value = 1;
                f.Controls.OfType<TextBox>().First().Text = "07701234567";
                ((Button)f.AcceptButton).PerformClick();
            });
            Assert.Equal(new[] { "كلمة مرور الإعدادات", "الإعدادات", "نجح" }, captions);
            Assert.Contains("PDF", printers);
            using (var db = new mukatabatAppDBEntities())
            {
                var settings = db.settings_tbl.Single();
                // Comparing as object arrays also checks types, so copies must come back as int 1.
                // The passwords stay 1 and 2 because the other tests rely on them.
                Assert.Equal(new object[] { "PDF", 1, "07701234567", "1", "2" },
                    new object[] { settings.printer, settings.copies, settings.phone, settings.setpass, settings.delpass });
            }
        }

        [Fact]
        public void Print_SendsThePickedContractToTheSettingsPrinter()
        {
            string carNumber = "CAR-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var contract = AddContract("للطباعة", carNumber);
            using (var db = new mukatabatAppDBEntities())
            {
                var settings = db.settings_tbl.Single();
                settings.printer = "PDF";
                settings.copies = 1;
                db.SaveChanges();
            }
            // The test expects the printer named PDF to write its files into this folder. Existing
            // PDFs are noted so only new ones are read.
            string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(output);
            var before = Directory.GetFiles(output, "*.pdf");

            var form = OpenMainWindow();
            Ui.Get<ListBox>(form, "lstContracts").SelectedValue = contract.id;
            // Printing must show no dialog. Output is then polled every 200 ms for up to 100
            // tries, about 20 seconds, until a new PDF contains the car number.
            Assert.Empty(Ui.Run(() => Ui.Click(form, "btnPrint")));
            string text = "";
            for (int i = 0; i < 100 && !text.Contains(carNumber); i++, Thread.Sleep(200))
                text = string.Concat(Directory.GetFiles(output, "*.pdf").Except(before).Select(PdfText));
            Assert.Contains(carNumber, text);
        }

        static string PdfText(string pdf)
        {
            // pdftotext with "-" writes the extracted text to standard output, which is read to
            // the end.
            var info = new System.Diagnostics.ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = System.Diagnostics.Process.Start(info))
                return process.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Fills the dialog's only text box with the password and clicks its accept button.
        /// </summary>
        static Action<Form> Answer(string password) => f =>
        {
            f.Controls.OfType<TextBox>().Single().Text = password;
            ((Button)f.AcceptButton).PerformClick();
        };
    }
}
