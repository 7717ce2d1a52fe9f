/*
 * Edits and stores the database server, login and password that the program connects with. On
 * construction, the saved Entity Framework string is parsed back apart to fill the three boxes.
 * BuildConnectionString goes the other way and puts the boxes into the template taken from the
 * config entry. Both buttons hand that string to Program.CanConnectToDatabase. Only Save, after
 * the check succeeds, writes the string first to the user setting and then to the executable's
 * config file.
 */
using System;
using System.Configuration;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace MukatabatApp
{
    /// <summary>
    /// Server settings dialog. Saving stores the Entity Framework connection string in
    /// Settings.Default.mukatabatAppDBEntities and under the connection string of the same name in the
    /// program's config, then closes with DialogResult.OK.
    /// </summary>
    public class DatabaseSettingsForm : Form
    {
        private TextBox txtServer;
        private TextBox txtUser;
        private TextBox txtPassword;
        private Button btnTest;
        private Button btnSave;

        public DatabaseSettingsForm()
        {
            InitializeControls();
            // Must come after InitializeControls, because it writes into the text boxes that
            // method creates; before it they are still null.
            LoadSavedSettings();
        }

        private void InitializeControls()
        {
            this.Text = "إعدادات السيرفر - Mukatabat App";
            this.Size = new Size(420, 260);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // With RightToLeftLayout, coordinates count from the right edge, so the labels at x 20
            // sit on the right and the boxes at x 130 to 380 lie to their left.
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;

            txtServer = new TextBox { Location = new Point(130, 20), Size = new Size(250, 25) };
            txtUser = new TextBox { Location = new Point(130, 60), Size = new Size(250, 25) };
            // PasswordChar only masks what is shown; Text still holds the plain password that
            // BuildConnectionString copies into the string.
            txtPassword = new TextBox { Location = new Point(130, 100), Size = new Size(250, 25), PasswordChar = '*' };

            btnTest = new Button
            {
                Text = "🔌 فحص الاتصال",
                Location = new Point(210, 150),
                Size = new Size(150, 40),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };
            btnTest.Click += BtnTest_Click;

            btnSave = new Button
            {
                Text = "💾 حفظ",
                Location = new Point(40, 150),
                Size = new Size(150, 40),
                Font = new Font("Arial", 10, FontStyle.Bold),
                BackColor = Color.LightGreen
            };
            btnSave.Click += BtnSave_Click;

            this.Controls.AddRange(new Control[]
            {
                new Label { Text = "السيرفر:", Location = new Point(20, 23), Size = new Size(100, 20) },
                new Label { Text = "اسم المستخدم:", Location = new Point(20, 63), Size = new Size(100, 20) },
                new Label { Text = "كلمة المرور:", Location = new Point(20, 103), Size = new Size(100, 20) },
                txtServer,
                txtUser,
                txtPassword,
                btnTest,
                btnSave
            });
        }

        private void LoadSavedSettings()
        {
            string saved = Properties.Settings.Default.mukatabatAppDBEntities;
            // The setting defaults to an empty string, so before the first successful save the
            // boxes simply stay blank.
            if (string.IsNullOrEmpty(saved))
                return;

            try
            {
                // The stored value is an Entity Framework string, so its provider part is lifted
                // out first and only that part is read with SqlClient keywords. Both builders
                // parse before any box is touched, so a malformed value throws, is logged, and
                // leaves all three boxes empty.
                var sqlBuilder = new SqlConnectionStringBuilder(new EntityConnectionStringBuilder(saved).ProviderConnectionString);
                txtServer.Text = sqlBuilder.DataSource;
                txtUser.Text = sqlBuilder.UserID;
                txtPassword.Text = sqlBuilder.Password;
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في قراءة إعدادات السيرفر المحفوظة", ex);
            }
        }

        /// <summary>
        /// The model's metadata and provider come from the config's own mukatabatAppDBEntities entry;
        /// only the provider connection string is built from the boxes.
        /// </summary>
        private string BuildConnectionString()
        {
            // Server and user are trimmed, but the password is kept exactly as typed, spaces
            // included. The catalog is always mukatabatAppDB and no integrated security is set, so
            // a SQL login is always used.
            var sqlBuilder = new SqlConnectionStringBuilder
            {
                DataSource = txtServer.Text.Trim(),
                InitialCatalog = "mukatabatAppDB",
                UserID = txtUser.Text.Trim(),
                Password = txtPassword.Text
            };
            // Needs a mukatabatAppDBEntities entry in the loaded config; without it the lookup
            // gives null and reading ConnectionString throws.
            var efBuilder = new EntityConnectionStringBuilder(ConfigurationManager.ConnectionStrings["mukatabatAppDBEntities"].ConnectionString)
            {
                ProviderConnectionString = sqlBuilder.ConnectionString
            };
            return efBuilder.ConnectionString;
        }

        private void BtnTest_Click(object sender, EventArgs e)
        {
            // Built afresh from the boxes, so the test covers unsaved edits; testing stores
            // nothing.
            if (Program.CanConnectToDatabase(BuildConnectionString()))
                MessageBox.Show("✅ تم الاتصال بالسيرفر بنجاح", "نجح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("⚠️ فشل الاتصال بالسيرفر\nتأكد من اسم السيرفر واسم المستخدم وكلمة المرور", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the server is required; a blank user or password still goes on to the
                // connection test, which decides.
                if (string.IsNullOrWhiteSpace(txtServer.Text))
                {
                    MessageBox.Show("الرجاء إدخال اسم السيرفر", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string connectionString = BuildConnectionString();
                // A string that cannot connect is never stored, so whatever is saved has connected
                // at least once.
                if (!Program.CanConnectToDatabase(connectionString))
                {
                    MessageBox.Show("⚠️ فشل الاتصال بالسيرفر، لم يتم الحفظ\nتأكد من اسم السيرفر واسم المستخدم وكلمة المرور", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // This is a user-scoped setting: Save writes it to this user's settings store, and
                // LoadSavedSettings reads it from there the next time the dialog opens.
                Properties.Settings.Default.mukatabatAppDBEntities = connectionString;
                Properties.Settings.Default.Save();

                // The DbContext opens "name=mukatabatAppDBEntities", which it reads from the config file.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The entry must already exist in the file, or the indexer gives null and this
                // line throws. Because the user setting was saved just above, a failure from here
                // on is reported below while that setting already holds the new string.
                config.ConnectionStrings.ConnectionStrings["mukatabatAppDBEntities"].ConnectionString = connectionString;
                config.Save(ConfigurationSaveMode.Modified);
                // Drops the cached section, so the next read of ConnectionStrings in this process
                // loads the file again and a context created afterwards uses the new server
                // without a restart.
                ConfigurationManager.RefreshSection("connectionStrings");
                // Mono's RefreshSection does nothing and its loaded entry stays writable: set that entry too.
                ConnectionStringSettings loaded = ConfigurationManager.ConnectionStrings["mukatabatAppDBEntities"];
                // Where the loaded entry is read-only, assigning to it throws, so it is only set
                // when writable.
                if (!loaded.IsReadOnly())
                    loaded.ConnectionString = connectionString;

                Program.LogInfo("تم حفظ إعدادات السيرفر: " + txtServer.Text.Trim());
                // A caller that opened the dialog with ShowDialog sees OK only on this path;
                // closing the dialog any other way gives Cancel.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // Catches failures of the config lookup, the settings store and the file write
                // alike; the message shows the exception text.
                Program.LogException("خطأ في حفظ إعدادات السيرفر", ex);
                MessageBox.Show($"فشل حفظ الإعدادات:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
