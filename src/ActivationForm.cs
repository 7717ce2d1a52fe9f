/*
 * Shows a right-to-left Windows Forms dialog that displays this machine's ID, takes a license key
 * (pasted into a text box or loaded from a chosen file) and validates it before saving it.
 * ValidateLicenseContent calls Program.Decrypt on the key, splits the result into four fields and
 * checks a recomputed signature, the expiry and the machine ID. Only a key that passes all checks
 * is written to license.lic under the user's application-data folder, after which the dialog
 * closes with DialogResult.OK. The gray placeholder text is real Text, so the Enter and Leave
 * handlers and the activation check all compare against the same literal string.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using MukatabatApp;

namespace MukatabatApp
{
    public class ActivationForm : Form
    {
        /// <summary>
        /// This text box holds either the gray placeholder or the user's key, and the placeholder
        /// literal is compared in three places, so changing it means changing all of them.
        /// </summary>
        private TextBox txtLicenseKey;
        private Button btnActivate;
        private Button btnBrowseFile;
        private Button btnCopyMachineId;
        private Label lblMachineId;

        /// <summary>
        /// InitializeControls must run first, because LoadMachineId writes into lblMachineId, which
        /// is still null until the controls are built.
        /// </summary>
        public ActivationForm()
        {
            InitializeControls();
            LoadMachineId();
        }

        private void InitializeControls()
        {
            this.Text = "تفعيل البرنامج - Mukatabat App";
            this.Size = new Size(550, 410);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            // With RightToLeftLayout also set, the form mirrors its layout for the Arabic text.
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;

            // Title
            Label lblTitle = new Label
            {
                Text = "🔐 تفعيل برنامج المكاتبات",
                Location = new Point(20, 15),
                Size = new Size(500, 35),
                Font = new Font("Arial", 14, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DarkBlue
            };

            // Machine ID Display
            lblMachineId = new Label
            {
                Text = "معرف الجهاز: ",
                Location = new Point(20, 60),
                Size = new Size(450, 50),
                Font = new Font("Courier New", 9, FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.LightYellow
            };

            btnCopyMachineId = new Button
            {
                Text = "📋 نسخ معرف الجهاز",
                Location = new Point(180, 120),
                Size = new Size(160, 35),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };
            btnCopyMachineId.Click += BtnCopyMachineId_Click;

            // Instructions
            Label lblInstructions = new Label
            {
                Text = "⚠️ أرسل معرف الجهاز للمبرمج عبر:\n📱 07000000001 أو 07000000002",
                Location = new Point(20, 165),
                Size = new Size(500, 40),
                ForeColor = Color.Red,
                Font = new Font("Arial", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The group box holds both ways of entering a key, so the locations of the controls
            // inside it are relative to the box, not the form.
            GroupBox grpOption1 = new GroupBox
            {
                Text = "اختر طريقة التفعيل",
                Location = new Point(20, 215),
                Size = new Size(500, 100),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };

            btnBrowseFile = new Button
            {
                Text = "📁 اختيار ملف الترخيص (.lic)",
                Location = new Point(250, 30),
                Size = new Size(220, 40),
                Font = new Font("Arial", 10, FontStyle.Regular)
            };
            btnBrowseFile.Click += BtnBrowseFile_Click;

            Label lblOr = new Label
            {
                Text = "أو",
                Location = new Point(215, 40),
                Size = new Size(30, 20),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };

            txtLicenseKey = new TextBox
            {
                Location = new Point(20, 30),
                Size = new Size(180, 55),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ForeColor = Color.Gray,
                Text = "الصق مفتاح الترخيص هنا"
            };
            // This clears the box only when it still shows the exact placeholder, so a key the
            // user already typed is never wiped when focus returns.
            txtLicenseKey.Enter += (s, e) =>
            {
                if (txtLicenseKey.Text == "الصق مفتاح الترخيص هنا")
                {
                    txtLicenseKey.Text = "";
                    txtLicenseKey.ForeColor = Color.Black;
                }
            };
            // When focus leaves a blank or whitespace-only box, the placeholder comes back, which
            // is why BtnActivate_Click must reject that text as if it were empty.
            txtLicenseKey.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtLicenseKey.Text))
                {
                    txtLicenseKey.Text = "الصق مفتاح الترخيص هنا";
                    txtLicenseKey.ForeColor = Color.Gray;
                }
            };

            grpOption1.Controls.AddRange(new Control[] { txtLicenseKey, lblOr, btnBrowseFile });

            // Activate Button
            btnActivate = new Button
            {
                Text = "✅ تفعيل البرنامج",
                Location = new Point(180, 325),
                Size = new Size(160, 40),
                Font = new Font("Arial", 11, FontStyle.Bold),
                BackColor = Color.LightGreen
            };
            btnActivate.Click += BtnActivate_Click;

            // Add all controls
            this.Controls.AddRange(new Control[]
            {
                lblTitle,
                lblMachineId,
                btnCopyMachineId,
                lblInstructions,
                grpOption1,
                btnActivate
            });
        }

        private void LoadMachineId()
        {
            string machineId = Program.GetMachineId();
            lblMachineId.Text = $"معرف الجهاز:\n{machineId}";
        }

        /// <summary>
        /// This reads the ID again from Program.GetMachineId rather than from the label, whose text
        /// carries a prefix. Clipboard failures are logged and reported instead of escaping the
        /// handler.
        /// </summary>
        private void BtnCopyMachineId_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(Program.GetMachineId());
                MessageBox.Show("✅ تم نسخ معرف الجهاز\nأرسله الآن للمبرمج",
                    "نجح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في نسخ معرف الجهاز", ex);
                MessageBox.Show($"فشل النسخ: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Loading a file only copies its whole contents into the text box and replaces what was
        /// there. Nothing is validated until Activate is pressed, and cancelling the dialog leaves
        /// the box unchanged.
        /// </summary>
        private void BtnBrowseFile_Click(object sender, EventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                    Title = "اختر ملف الترخيص",
                    Multiselect = false
                };

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string fileContent = File.ReadAllText(openFileDialog.FileName);
                    txtLicenseKey.Text = fileContent;
                    MessageBox.Show("✅ تم تحميل ملف الترخيص بنجاح", "نجح");
                }
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في قراءة ملف الترخيص", ex);
                MessageBox.Show($"فشل قراءة الملف:\n{ex.Message}", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnActivate_Click(object sender, EventArgs e)
        {
            try
            {
                Program.LogInfo("محاولة التفعيل...");

                // Trimming drops surrounding whitespace, such as a trailing newline from a .lic
                // file, both before validation and in the text that is saved.
                string licenseKey = txtLicenseKey.Text.Trim();

                if (string.IsNullOrEmpty(licenseKey) || licenseKey == "الصق مفتاح الترخيص هنا")
                {
                    MessageBox.Show("الرجاء إدخال مفتاح الترخيص", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // For an expired key the validator has already shown its own expiry message, so
                // the user sees that message and then this generic one.
                if (!ValidateLicenseContent(licenseKey))
                {
                    MessageBox.Show("⚠️ مفتاح الترخيص غير صحيح أو غير صالح لهذا الجهاز!\n\n" +
                        "الرجاء التأكد من:\n" +
                        "1. نسخ مفتاح الترخيص بشكل كامل\n" +
                        "2. أن الترخيص تم إنشاؤه لهذا الجهاز\n" +
                        "3. الاتصال بالمبرمج: 07000000001",
                        "ترخيص غير صالح", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Save license
                string licenseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MukatabatApp");
                // CreateDirectory does nothing if the folder already exists, so repeated
                // activations are fine.
                Directory.CreateDirectory(licenseFolder);
                string licensePath = Path.Combine(licenseFolder, "license.lic");
                
                // This overwrites any earlier license.lic with the trimmed, still-encrypted key,
                // not the decrypted fields.
                File.WriteAllText(licensePath, licenseKey);
                
                Program.LogInfo("تم حفظ الترخيص بنجاح");
                
                MessageBox.Show("✅ تم التفعيل بنجاح!\nسيتم فتح البرنامج الآن", "نجح",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // A caller that used ShowDialog can tell a successful activation by this OK
                // result, because every early return leaves the dialog open.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في التفعيل", ex);
                MessageBox.Show($"فشل التفعيل:\n{ex.Message}\n\nاتصل بالمبرمج: 07000000001",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The decrypted text must have the form appName|machineId|expiry|signature. Every failure
        /// returns false rather than throwing, and only the expiry case shows a message of its own.
        /// </summary>
        private bool ValidateLicenseContent(string encryptedLicense)
        {
            try
            {
                string decrypted = Program.Decrypt(encryptedLicense);
                
                if (string.IsNullOrWhiteSpace(decrypted))
                    return false;

                var parts = decrypted.Split('|');
                // The count must be exactly four, so a field that itself contains '|' adds parts
                // and the key is rejected. For example, "A|B|C" gives three parts and is rejected.
                if (parts.Length != 4)
                    return false;

                string appName = parts[0];
                string machineId = parts[1];
                string expiryDateStr = parts[2];
                string signature = parts[3];

                // Validate all parts
                if (string.IsNullOrWhiteSpace(appName) || 
                    string.IsNullOrWhiteSpace(machineId) || 
                    string.IsNullOrWhiteSpace(signature))
                    return false;

                // Validate date
                if (!DateTime.TryParse(expiryDateStr, out DateTime expiryDate))
                    return false;

                // Validate signature
                string expectedSignature = Program.GenerateSignature(appName, machineId, expiryDate);
                // The signature is rebuilt from the parsed DateTime, not from the original string,
                // and compared ordinally and case-sensitively. Because this check runs before the
                // expiry check, the expiry message appears only for keys whose signature matches.
                if (signature != expectedSignature)
                    return false;

                // Validate expiry
                if (DateTime.Now > expiryDate)
                {
                    // The comparison uses local time. A date-only expiry parses to midnight, so
                    // such a license already counts as expired throughout its last calendar day.
                    MessageBox.Show("⚠️ انتهت صلاحية هذا الترخيص!\nالرجاء التواصل مع المبرمج للتجديد: 07000000001",
                        "ترخيص منتهي", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Validate machine ID
                string currentMachineId = Program.GetMachineId();
                // The machine ID is checked last and must match Program.GetMachineId exactly. A
                // key made for another machine is rejected here with no specific message.
                if (machineId != currentMachineId)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, for example from Program.Decrypt on malformed input, is logged
                // and treated as an invalid key, so it never reaches the activation handler's
                // catch.
                Program.LogException("خطأ في التحقق من محتوى الترخيص", ex);
                return false;
            }
        }
    }
}
