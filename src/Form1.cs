/*
 * Lets the user browse, add, edit, delete and print contracts held in the database through
 * mukatabatAppDBEntities, each with up to six scanned images. Two static tables drive the work:
 * ContractFields names string properties of mukatabat_tbl, and FileSlots names byte[] properties
 * of files_tbl. ShowContract, BtnSave_Click and DrawContract read or write those properties by
 * reflection, so an entry added to a table is laid out, loaded, saved and printed without further
 * code. currentId is the shared state: ShowContract sets it from the selected item, BtnNew_Click
 * resets it to 0, and saving, deleting and printing read it. Every action opens its own
 * short-lived context and reloads what it needs by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MukatabatApp
{
    /// <summary>
    /// Main window: the contracts of mukatabat_tbl with their scanned papers in files_tbl, delete behind
    /// settings_tbl.delpass, the settings behind settings_tbl.setpass, and printing on the A4 template.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The order fixes both the on-screen grid and the printed lines. Each Name must be a
        /// string property of mukatabat_tbl: an unknown name makes GetProperty give null and the
        /// reflective calls throw, and a property of another type fails the string cast in
        /// ShowContract.
        /// </summary>
        private static readonly (string Name, string Label)[] ContractFields =
        {
            ("malekname", "اسم المالك"), ("malek_phone", "هاتف المالك"), ("sanawya_number", "رقم السنوية"), ("malek_notes", "ملاحظات المالك"),
            ("s1_name", "اسم الطرف الأول"), ("s1_phone", "هاتف الطرف الأول"), ("s1_id", "هوية الطرف الأول"), ("s1_notes", "ملاحظات الطرف الأول"),
            ("s2_name", "اسم الطرف الثاني"), ("s2_phone", "هاتف الطرف الثاني"), ("s2_id", "هوية الطرف الثاني"), ("s2_notes", "ملاحظات الطرف الثاني"),
            ("car_number", "رقم السيارة"), ("car_name", "اسم السيارة"), ("car_type", "نوع السيارة"), ("car_model", "موديل السيارة"),
            ("car_color", "لون السيارة"), ("car_shase", "رقم الشاصي"), ("buy_price", "سعر الشراء"), ("recived", "المبلغ الواصل"),
            ("remain", "المبلغ المتبقي"), ("notes", "ملاحظات")
        };

        /// <summary>
        /// Each Name must be a byte[] property of files_tbl, since ShowContract casts the value to
        /// byte[] and BtnSave_Click stores the slot's Tag in it.
        /// </summary>
        private static readonly (string Name, string Label)[] FileSlots =
        {
            ("cardid", "البطاقة الوطنية"), ("sakanid", "بطاقة السكن"), ("m1", "مستمسك 1"), ("m2", "مستمسك 2"), ("m3", "مستمسك 3"), ("m4", "مستمسك 4")
        };

        /// <summary>
        /// Keyed by property name, so loading and saving can loop over the boxes instead of naming
        /// each field.
        /// </summary>
        private readonly Dictionary<string, TextBox> fieldBoxes = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, PictureBox> fileBoxes = new Dictionary<string, PictureBox>();
        private ListBox lstContracts;
        private DateTimePicker dtpDate;
        private Button btnNew;
        private Button btnSave;
        private Button btnDelete;
        private Button btnPrint;
        private Button btnSettings;
        // id of the contract on screen; 0 while a new one is being written
        private int currentId;

        public Form1()
        {
            InitializeControls();
            // With selectId 0 nothing is picked by id; the freshly bound list selects its first,
            // newest item, and the call at the end of LoadContracts shows it.
            LoadContracts(0);
        }

        private void InitializeControls()
        {
            this.Text = "برنامج المكاتبات - Mukatabat App";
            this.Size = new Size(1160, 760);
            this.StartPosition = FormStartPosition.CenterScreen;
            // RightToLeftLayout mirrors the form, so child Location values count from the right edge.
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;

            PictureBox picBanner = new PictureBox
            {
                Image = Properties.Resources.banner,
                Dock = DockStyle.Top,
                Height = 90,
                SizeMode = PictureBoxSizeMode.StretchImage
            };

            // CreateButton puts every button at y 105, just below the 90-pixel banner; they stand
            // 140 pixels apart starting from x 10.
            btnNew = CreateButton("جديد", Properties.Resources._new, 10, BtnNew_Click);
            btnSave = CreateButton("حفظ", Properties.Resources.edit_icon, 150, BtnSave_Click);
            btnDelete = CreateButton("حذف", Properties.Resources.delete_icon, 290, BtnDelete_Click);
            btnPrint = CreateButton("طباعة", Properties.Resources.contract, 430, BtnPrint_Click);
            btnSettings = CreateButton("الإعدادات", null, 570, BtnSettings_Click);

            // DisplayMember and ValueMember must name properties of mukatabat_tbl; ValueMember id
            // is what lets LoadContracts pick a contract by assigning SelectedValue.
            lstContracts = new ListBox
            {
                Location = new Point(10, 160),
                Size = new Size(250, 540),
                DisplayMember = "malekname",
                ValueMember = "id",
                Font = new Font("Arial", 11)
            };
            lstContracts.SelectedIndexChanged += LstContracts_SelectedIndexChanged;

            this.Controls.AddRange(new Control[] { picBanner, btnNew, btnSave, btnDelete, btnPrint, btnSettings, lstContracts });

            // Contract fields, three to a row; the date comes last.
            for (int i = 0; i <= ContractFields.Length; i++)
            {
                // Index i runs one past the last field to make the date cell. For example, the
                // date is i 22, so x = 280 + (22 % 3) * 290 = 570 and y = 160 + (22 / 3) * 34 =
                // 398. That places it in the middle of the eighth row, above the image labels at y
                // 460.
                int x = 280 + (i % 3) * 290, y = 160 + (i / 3) * 34;
                this.Controls.Add(new Label
                {
                    Text = i < ContractFields.Length ? ContractFields[i].Label : "التاريخ",
                    Location = new Point(x, y + 3),
                    Size = new Size(120, 20)
                });
                // dtpDate is created and stored only at that last index; every other index gets a
                // plain text box.
                Control box = i < ContractFields.Length ? new TextBox() : (Control)(dtpDate = new DateTimePicker { Format = DateTimePickerFormat.Short });
                box.Location = new Point(x + 125, y);
                box.Size = new Size(150, 25);
                this.Controls.Add(box);
                // Only text boxes go into fieldBoxes; the date is read and written through dtpDate
                // on its own.
                if (i < ContractFields.Length)
                    fieldBoxes[ContractFields[i].Name] = (TextBox)box;
            }

            // Scanned papers: a click on a slot loads an image file into it.
            for (int i = 0; i < FileSlots.Length; i++)
            {
                // Slots step 142 pixels from x 280, so the sixth starts at 990 and ends at 1122,
                // inside the 1160-wide window.
                this.Controls.Add(new Label
                {
                    Text = FileSlots[i].Label,
                    Location = new Point(280 + i * 142, 460),
                    Size = new Size(132, 20),
                    TextAlign = ContentAlignment.MiddleCenter
                });
                PictureBox box = new PictureBox
                {
                    Location = new Point(280 + i * 142, 485),
                    Size = new Size(132, 160),
                    BorderStyle = BorderStyle.FixedSingle,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Cursor = Cursors.Hand
                };
                // One handler serves all slots; the sender tells which slot to fill.
                box.Click += FileBox_Click;
                fileBoxes[FileSlots[i].Name] = box;
                this.Controls.Add(box);
            }
        }

        private Button CreateButton(string text, Image image, int x, EventHandler click)
        {
            Button button = new Button
            {
                Text = text,
                Image = image,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Location = new Point(x, 105),
                Size = new Size(130, 45),
                Font = new Font("Arial", 11, FontStyle.Bold)
            };
            button.Click += click;
            return button;
        }

        // ============= CONTRACTS =============

        /// <summary>
        /// Fills the list, newest first, picks selectId when it is given, and shows the picked contract
        /// once: binding raises SelectedIndexChanged more than once, so it is not listened to meanwhile.
        /// </summary>
        private void LoadContracts(int selectId)
        {
            lstContracts.SelectedIndexChanged -= LstContracts_SelectedIndexChanged;
            try
            {
                using (var db = new mukatabatAppDBEntities())
                {
                    // ToList runs the query while the context is open. The list keeps detached
                    // entities, of which later code reads only id before reloading the rest.
                    lstContracts.DataSource = db.mukatabat_tbl.OrderByDescending(m => m.id).ToList();
                }
                if (selectId != 0)
                    lstContracts.SelectedValue = selectId;
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في تحميل المكاتبات", ex);
                MessageBox.Show($"فشل تحميل المكاتبات:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The handler is put back after the try and catch, so it is restored even when loading
            // fails.
            lstContracts.SelectedIndexChanged += LstContracts_SelectedIndexChanged;
            // Shows whatever the list ended up selecting; with an empty list nothing is selected
            // and the fields keep their current contents.
            LstContracts_SelectedIndexChanged(lstContracts, EventArgs.Empty);
        }

        private void LstContracts_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, as after ClearSelected, and then
            // nothing is loaded.
            if (lstContracts.SelectedItem is mukatabat_tbl selected)
                ShowContract(selected.id);
        }

        private void ShowContract(int id)
        {
            try
            {
                using (var db = new mukatabatAppDBEntities())
                {
                    // A fresh context reads the current row from the database. An id that no
                    // longer exists gives null, so the next line throws and the catch reports it.
                    mukatabat_tbl contract = db.mukatabat_tbl.Find(id);
                    currentId = contract.id;
                    // A null property value sets Text to null, which leaves the box empty.
                    foreach (var field in fieldBoxes)
                        field.Value.Text = (string)typeof(mukatabat_tbl).GetProperty(field.Key).GetValue(contract);
                    // A contract without a date shows today.
                    dtpDate.Value = contract.date ?? DateTime.Today;

                    // Read while the context is still open; only the first related row is used,
                    // and with none every slot is cleared.
                    files_tbl files = contract.files_tbl.FirstOrDefault();
                    foreach (var slot in fileBoxes)
                        SetImage(slot.Value, files == null ? null : (byte[])typeof(files_tbl).GetProperty(slot.Key).GetValue(files));
                }
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في عرض المكاتبة", ex);
                MessageBox.Show($"فشل عرض المكاتبة:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnNew_Click(object sender, EventArgs e)
        {
            // Clearing the selection raises SelectedIndexChanged, but with no selected item the
            // handler loads nothing.
            lstContracts.ClearSelected();
            // The value 0 makes the next save add a contract instead of updating one.
            currentId = 0;
            foreach (TextBox box in fieldBoxes.Values)
                box.Clear();
            dtpDate.Value = DateTime.Today;
            foreach (PictureBox box in fileBoxes.Values)
                SetImage(box, null);
        }

        /// <summary>
        /// Adds a new contract or stores the changes to the one on screen, with its images in its
        /// files_tbl row.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                using (var db = new mukatabatAppDBEntities())
                {
                    // Add hands back the entity it tracks, so both branches end with a tracked
                    // contract whose properties are then overwritten.
                    mukatabat_tbl contract = currentId == 0 ? db.mukatabat_tbl.Add(new mukatabat_tbl()) : db.mukatabat_tbl.Find(currentId);
                    // Every text field is written, so an emptied box stores an empty string.
                    foreach (var field in fieldBoxes)
                        typeof(mukatabat_tbl).GetProperty(field.Key).SetValue(contract, field.Value.Text);
                    contract.date = dtpDate.Value;

                    files_tbl files = contract.files_tbl.FirstOrDefault();
                    // The first save of a contract creates its files_tbl row; later saves reuse
                    // it, keeping one row per contract.
                    if (files == null)
                    {
                        files = new files_tbl();
                        contract.files_tbl.Add(files);
                    }
                    // Each slot's Tag holds its bytes or null, so an emptied slot clears its
                    // column.
                    foreach (var slot in fileBoxes)
                        typeof(files_tbl).GetProperty(slot.Key).SetValue(files, slot.Value.Tag);

                    // SaveChanges gives a new contract its database id, which is read into
                    // currentId next. For example, a new contract saved as id 17 makes
                    // LoadContracts(17) rebuild the list, select 17 and show it again.
                    db.SaveChanges();
                    currentId = contract.id;
                }
                Program.LogInfo($"تم حفظ المكاتبة رقم {currentId}");
                LoadContracts(currentId);
                MessageBox.Show("✅ تم حفظ المكاتبة بنجاح", "نجح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في حفظ المكاتبة", ex);
                MessageBox.Show($"فشل حفظ المكاتبة:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ============= SCANNED PAPERS =============

        private void FileBox_Click(object sender, EventArgs e)
        {
            // The All Files filter lets any file through. Bytes that are not an image make
            // Image.FromStream throw, which LoadImageFile reports while the slot keeps its old
            // image and bytes.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All Files (*.*)|*.*",
                Title = "اختر صورة المستمسك"
            };
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                LoadImageFile((PictureBox)sender, openFileDialog.FileName);
        }

        private void LoadImageFile(PictureBox box, string path)
        {
            try
            {
                SetImage(box, File.ReadAllBytes(path));
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في تحميل الصورة", ex);
                MessageBox.Show($"فشل تحميل الصورة:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // The slot shows the image and keeps its bytes in Tag for saving.
        private static void SetImage(PictureBox box, byte[] bytes)
        {
            // The stream is left open because an Image made by Image.FromStream needs its stream
            // for as long as the image lives.
            box.Image = bytes == null ? null : Image.FromStream(new MemoryStream(bytes));
            // Tag is set only after the image decodes, so a failed decode changes neither.
            box.Tag = bytes;
        }

        // ============= DELETE AND SETTINGS =============

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            // currentId 0 means the form holds an unsaved contract, so there is no row to delete.
            if (currentId == 0)
            {
                MessageBox.Show("الرجاء اختيار مكاتبة أولاً", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string password = AskPassword("كلمة مرور الحذف");
            // null comes back only when the password dialog was closed without OK; an empty entry
            // comes back as an empty string and is checked like any other.
            if (password == null)
                return;

            try
            {
                using (var db = new mukatabatAppDBEntities())
                {
                    // First throws on an empty settings_tbl, which the catch reports; the
                    // comparison is exact and case-sensitive.
                    if (password != db.settings_tbl.First().delpass)
                    {
                        MessageBox.Show("⚠️ كلمة المرور غير صحيحة", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    mukatabat_tbl contract = db.mukatabat_tbl.Find(currentId);
                    // The files rows are removed in the same SaveChanges as the contract, so no
                    // files_tbl row is left pointing at it.
                    db.files_tbl.RemoveRange(contract.files_tbl.ToList());
                    db.mukatabat_tbl.Remove(contract);
                    db.SaveChanges();
                }
                Program.LogInfo($"تم حذف المكاتبة رقم {currentId}");
                // The log line above still has the old id; BtnNew_Click then clears the form and
                // sets currentId to 0 before the list is reloaded.
                BtnNew_Click(sender, e);
                LoadContracts(0);
                MessageBox.Show("✅ تم حذف المكاتبة", "نجح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في حذف المكاتبة", ex);
                MessageBox.Show($"فشل حذف المكاتبة:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            string password = AskPassword("كلمة مرور الإعدادات");
            if (password == null)
                return;

            try
            {
                using (var db = new mukatabatAppDBEntities())
                {
                    settings_tbl settings = db.settings_tbl.First();
                    if (password != settings.setpass)
                    {
                        MessageBox.Show("⚠️ كلمة المرور غير صحيحة", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Text is preset so that a stored printer which is not installed still shows,
                    // and since the box accepts typing, any name can be entered.
                    ComboBox cmbPrinter = new ComboBox { Text = settings.printer };
                    foreach (string printer in PrinterSettings.InstalledPrinters)
                        cmbPrinter.Items.Add(printer);
                    // Minimum and Maximum are assigned before Value in this initializer, so the
                    // range is in place first. A stored copies value outside 1 to 100 makes the
                    // assignment throw, and the catch reports it.
                    NumericUpDown numCopies = new NumericUpDown { Minimum = 1, Maximum = 100, Value = settings.copies ?? 1 };
                    TextBox txtPhone = new TextBox { Text = settings.phone };
                    TextBox txtSetPass = new TextBox { Text = settings.setpass };
                    TextBox txtDelPass = new TextBox { Text = settings.delpass };
                    // Closing the dialog without OK returns before SaveChanges, so nothing
                    // changes.
                    if (ShowInputDialog("الإعدادات", ("الطابعة", cmbPrinter), ("عدد النسخ", numCopies), ("رقم الهاتف", txtPhone),
                            ("كلمة مرور الإعدادات", txtSetPass), ("كلمة مرور الحذف", txtDelPass)) != DialogResult.OK)
                        return;

                    // Reads Text rather than SelectedItem, so a typed printer name is stored even
                    // if it is not in the list.
                    settings.printer = cmbPrinter.Text;
                    settings.copies = (int)numCopies.Value;
                    settings.phone = txtPhone.Text;
                    settings.setpass = txtSetPass.Text;
                    settings.delpass = txtDelPass.Text;
                    db.SaveChanges();
                }
                Program.LogInfo("تم حفظ الإعدادات");
                MessageBox.Show("✅ تم حفظ الإعدادات", "نجح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في الإعدادات", ex);
                MessageBox.Show($"فشل حفظ الإعدادات:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string AskPassword(string title)
        {
            TextBox txtPassword = new TextBox { PasswordChar = '*' };
            // Returns null on cancel, so callers can tell a cancel from an empty password.
            return ShowInputDialog(title, ("كلمة المرور", txtPassword)) == DialogResult.OK ? txtPassword.Text : null;
        }

        /// <summary>
        /// A small dialog of labelled rows and an OK button. It is left undisposed so that the caller
        /// can still read its boxes.
        /// </summary>
        private static DialogResult ShowInputDialog(string title, params (string Label, Control Box)[] rows)
        {
            // The height grows 35 pixels per row: one row gives 145 and five rows give 285.
            Form dialog = new Form
            {
                Text = title,
                Size = new Size(420, 110 + rows.Length * 35),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true
            };
            for (int i = 0; i < rows.Length; i++)
            {
                dialog.Controls.Add(new Label { Text = rows[i].Label, Location = new Point(15, 18 + i * 35), Size = new Size(150, 20) });
                // Rows step 35 pixels from y 15, and each label sits 3 pixels lower to line up
                // with its box.
                rows[i].Box.Location = new Point(170, 15 + i * 35);
                rows[i].Box.Size = new Size(210, 25);
                dialog.Controls.Add(rows[i].Box);
            }
            // Placed under the last row at 20 + rows * 35, which is 195 for five rows. There is no
            // cancel button, so only closing the window gives a result other than OK.
            Button btnOk = new Button
            {
                Text = "موافق",
                DialogResult = DialogResult.OK,
                Location = new Point(150, 20 + rows.Length * 35),
                Size = new Size(100, 35)
            };
            dialog.Controls.Add(btnOk);
            // Enter presses OK from any box.
            dialog.AcceptButton = btnOk;
            // The dialog is modal, so the caller reads the boxes only after the user has closed
            // it.
            return dialog.ShowDialog();
        }

        // ============= PRINT =============

        /// <summary>
        /// Prints the contract on screen, as saved, to the printer and with the copies from settings_tbl.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
        {
            // A new, unsaved contract has no row to print.
            if (currentId == 0)
            {
                MessageBox.Show("الرجاء اختيار مكاتبة أولاً", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                mukatabat_tbl contract;
                settings_tbl settings;
                using (var db = new mukatabatAppDBEntities())
                {
                    // Both entities are read and the context disposed before printing; drawing
                    // uses only their plain properties.
                    contract = db.mukatabat_tbl.Find(currentId);
                    settings = db.settings_tbl.First();
                }

                PrintDocument document = new PrintDocument { DocumentName = $"مكاتبة {contract.id}" };
                // The name is stored as typed in the settings dialog; a name that is not a valid
                // printer makes Print throw, which the catch reports.
                document.PrinterSettings.PrinterName = settings.printer;
                // A null copies value prints one copy; the value is cast to short because
                // PrinterSettings.Copies is a short.
                document.PrinterSettings.Copies = (short)(settings.copies ?? 1);
                // The handler never sets HasMorePages, which stays false, so each copy is a single
                // page.
                document.PrintPage += (s, ev) => DrawContract(ev.Graphics, ev.PageBounds, contract, settings.phone);
                document.Print();
                Program.LogInfo($"تمت طباعة المكاتبة رقم {contract.id} على {settings.printer}");
            }
            catch (Exception ex)
            {
                Program.LogException("خطأ في الطباعة", ex);
                MessageBox.Show($"فشل الطباعة:\n{ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // The A4 template fills the page; the contract's fields and the office phone are written over it.
        // Each line is drawn from a point: Mono's printing draws nothing once a layout rectangle or
        // MeasureString is used on the page.
        private static void DrawContract(Graphics g, Rectangle page, mukatabat_tbl contract, string phone)
        {
            // PageBounds covers the whole sheet, so the template is stretched edge to edge.
            g.DrawImage(Properties.Resources.A4_copy_copy, page);
            using (Font font = new Font("Arial", 11))
            {
                g.DrawString($"الهاتف: {phone}", font, Brushes.Black, page.Left + 80, page.Top + 100);
                // Fields start 150 units down and step 26, so the 22nd field is at 150 + 21 * 26 =
                // 696 and the date below it at 722.
                float y = page.Top + 150;
                foreach (var field in ContractFields)
                {
                    // A null property value prints as nothing after its label.
                    g.DrawString($"{field.Label}: {typeof(mukatabat_tbl).GetProperty(field.Name).GetValue(contract)}", font, Brushes.Black, page.Left + 80, y);
                    y += 26;
                }
                // A null date prints as an empty value.
                g.DrawString($"التاريخ: {contract.date:yyyy-MM-dd}", font, Brushes.Black, page.Left + 80, y);
            }
        }
    }
}
