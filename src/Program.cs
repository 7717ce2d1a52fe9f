/*
 * Starts the desktop application only after a machine-bound license and a reachable SQL Server are
 * confirmed, and then opens Form1. Main reads the secret key from app settings first, because
 * encryption, decryption and license signatures all depend on it. It then sets up a dated log file
 * and global exception handlers, checks or requests a license, tests the saved Entity Framework
 * connection, and creates the database from an embedded script when it is missing. The license and
 * the last-run timestamp are AES-encrypted Base64 text kept under the user's roaming AppData
 * folder, and every step reports through the shared log writers.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SqlClient;
using System.Threading;
using System.Diagnostics;
using System.Configuration;

namespace MukatabatApp
{
    /// <summary>
    /// All state lives in two static fields: logFilePath, set by InitializeLogger, and SECRET_KEY,
    /// set at the start of Main. Every other member only reads them.
    /// </summary>
    internal static class Program
    {
        // تخزين مسار ملف الـ Log
        private static string logFilePath;

        // المفتاح السري للتشفير والتوقيع — يُقرأ من ملف app.config
        private static string SECRET_KEY;

        [STAThread]
        static void Main()
        {
            // قراءة المفتاح السري من app.config
            try
            {
                // Read before anything else because Encrypt, Decrypt and GenerateSignature all use
                // this key. The logger isn't initialized yet, so failures here are shown to the
                // user but never logged.
                SECRET_KEY = ConfigurationManager.AppSettings["AppSecretKey"];
                if (string.IsNullOrEmpty(SECRET_KEY))
                {
                    MessageBox.Show("خطأ في إعدادات البرنامج!\nلم يتم العثور على مفتاح التشفير.\n\nاتصل بالمبرمج: 07700000000",
                        "خطأ في التهيئة", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning from Main ends the program before any handler, log or form exists.
                    return;
                }
            }
            catch (Exception settingsEx)
            {
                MessageBox.Show($"خطأ في قراءة إعدادات البرنامج:\n{settingsEx.Message}\n\nاتصل بالمبرمج: 07700000000",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // تهيئة نظام الـ Logging أولاً
            InitializeLogger();

            // الاستماع لجميع الأخطاء غير المعالجة
            Application.ThreadException += Application_ThreadException;
            // Hooked up before any form is created. ThreadException catches exceptions thrown on
            // the UI thread while messages are handled, and UnhandledException covers the rest but
            // cannot stop the process from ending.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            Application.EnableVisualStyles();
            // WinForms throws if this runs after the first window is created, so it must stay
            // ahead of the activation and settings dialogs.
            Application.SetCompatibleTextRenderingDefault(false);

            LogInfo("=== بدء تشغيل برنامج Mukatabat App ===");

            try
            {
                // ✅ التحقق من الترخيص قبل أي شيء
                LogInfo("التحقق من الترخيص...");
                bool licenseValid = false;

                // ValidateLicense returns false both for a missing license and for a rejected one,
                // and either way the activation dialog is offered.
                if (ValidateLicense())
                {
                    LogInfo("الترخيص صالح مسبقاً");
                    licenseValid = true;
                }
                else
                {
                    LogInfo("لا يوجد ترخيص صالح - فتح نافذة التفعيل");

                    // إذا فشل → أظهر نافذة التفعيل
                    ActivationForm activationForm = new ActivationForm();
                    // Only DialogResult.OK counts as activation. Closing or cancelling the dialog
                    // leaves licenseValid false and the program ends.
                    if (activationForm.ShowDialog() == DialogResult.OK)
                    {
                        LogInfo("تم التفعيل بنجاح الآن");
                        licenseValid = true;
                    }
                }

                if (licenseValid)
                {
                    // ✅ فحص قاعدة البيانات أولاً
                    LogInfo("بدء فحص قاعدة البيانات...");

                    string entityConnString = Properties.Settings.Default.mukatabatAppDBEntities;
                    // An empty setting is caught before CanConnectToDatabase is called, so no
                    // parse error is logged for it.
                    if (string.IsNullOrEmpty(entityConnString) || !CanConnectToDatabase(entityConnString))
                    {
                        LogInfo("فشل الاتصال التلقائي - فتح إعدادات السيرفر");
                        DatabaseSettingsForm dbSettings = new DatabaseSettingsForm();
                        // A confirmed dialog is not retested here. EnsureDatabaseExists rereads
                        // the setting itself, so it uses whatever is saved then, not the
                        // entityConnString local.
                        if (dbSettings.ShowDialog() != DialogResult.OK)
                        {
                            LogInfo("تم إغلاق إعدادات السيرفر دون حفظ - إغلاق البرنامج");
                            return;
                        }
                    }

                    // Any SQL error thrown while checking or creating the database reaches the
                    // catch below, so Form1 never opens.
                    EnsureDatabaseExists();
                    Application.Run(new Form1());
                }
                else
                {
                    LogInfo("تم إلغاء التفعيل أو الترخيص غير صالح - إغلاق البرنامج");
                }
            }
            catch (Exception ex)
            {
                LogException("خطأ في Main", ex);
                // The dialog shows the log path so the full stack trace written by LogException
                // can be found.
                MessageBox.Show($"هنالك خطأ: {ex.Message}\nالرجاء الاتصال بالمبرمج على 07700000000\n\nتم حفظ تفاصيل الخطأ في:\n{logFilePath}",
                    "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Also reached after Form1 closes. The early return taken when the server-settings
            // dialog is cancelled skips this line.
            LogInfo("=== إنهاء البرنامج ===");
        }

        /// <summary>
        /// Creates the database, its tables and its default settings only when sys.databases has no
        /// row for the name. An existing database is left untouched, even if its tables are
        /// missing.
        /// </summary>
        private static void EnsureDatabaseExists()
        {
            string dbName = "mukatabatAppDB";
            // Connects to master because the target database may not exist yet.
            string masterConn = SavedConnectionString("master");

            using (SqlConnection conn = new SqlConnection(masterConn))
            {
                conn.Open();

                // فحص إذا كانت قاعدة البيانات موجودة
                string checkQuery = "SELECT database_id FROM sys.databases WHERE Name = @name";
                SqlCommand checkCmd = new SqlCommand(checkQuery, conn);
                checkCmd.Parameters.AddWithValue("@name", dbName);
                // ExecuteScalar returns null when no row matches, which is the only signal that
                // the database is missing.
                var result = checkCmd.ExecuteScalar();

                // إذا لم تكن موجودة، قم بإنشائها
                if (result == null)
                {
                    MessageBox.Show("قاعدة البيانات غير موجودة، سيتم إنشاؤها تلقائياً");

                    string appPath = Application.StartupPath;
                    // The data and log files go beside the executable, for example
                    // mukatabatAppDB.mdf and mukatabatAppDB_log.ldf in the startup folder.
                    string mdfPath = Path.Combine(appPath, dbName + ".mdf");
                    string ldfPath = Path.Combine(appPath, dbName + "_log.ldf");

                    // CREATE DATABASE accepts no parameters for names or file paths, so they are
                    // interpolated, and single quotes in the paths are doubled to keep the string
                    // literals intact.
                    string createDbQuery = $@"CREATE DATABASE [{dbName}]
                ON PRIMARY 
                (NAME = N'{dbName}', FILENAME = '{mdfPath.Replace("'", "''")}')
                LOG ON
                (NAME = N'{dbName}_log', FILENAME = '{ldfPath.Replace("'", "''")}')";

                    SqlCommand createCmd = new SqlCommand(createDbQuery, conn);
                    createCmd.ExecuteNonQuery();

                    MessageBox.Show("تم إنشاء قاعدة البيانات، جاري إنشاء الجداول...");

                    // تنفيذ ملف SQL لإنشاء الجداول
                    ExecuteSqlScript(dbName);

                    // إضافة البيانات الافتراضية
                    InsertDefaultSettings(dbName);

                    MessageBox.Show("تم إنشاء قاعدة البيانات والجداول بنجاح");
                }
            }
        }

        /// <summary>
        /// Runs the embedded SQL resource against the new database, one batch at a time on a single
        /// open connection.
        /// </summary>
        private static void ExecuteSqlScript(string dbName)
        {
            string cs = SavedConnectionString(dbName);
            // GO is a client-side batch separator that SQL Server itself rejects, so the script
            // has to be split before it runs.
            string script = Properties.Resources.mukat; // ملف SQL مدمج

            using (SqlConnection conn = new SqlConnection(cs))
            {
                conn.Open();

                // تقسيم الملف على GO
                var commands = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

                // Each line holding only GO, in any case, ends a batch. For example, "CREATE TABLE
                // a…\nGO\nCREATE TABLE b…\ngo\n" yields two batches plus a whitespace remainder
                // that is skipped. A failing batch throws, and the batches before it stay applied.
                foreach (string cmdText in commands)
                {
                    if (!string.IsNullOrWhiteSpace(cmdText))
                    {
                        using (SqlCommand cmd = new SqlCommand(cmdText, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Seeds one settings row with default values. The count check means later calls add
        /// nothing once any row exists.
        /// </summary>
        private static void InsertDefaultSettings(string dbName)
        {
            string cs = SavedConnectionString(dbName);

            using (SqlConnection conn = new SqlConnection(cs))
            {
                conn.Open();

                // تحقق إذا كان هناك إعدادات موجودة
                string countQuery = @"SELECT COUNT(*) FROM settings_tbl";
                SqlCommand countCmd = new SqlCommand(countQuery, conn);
                // COUNT(*) returns an int, so the direct cast matches the scalar type.
                int count = (int)countCmd.ExecuteScalar();

                // إذا لم تكن هناك إعدادات، أضف الإعدادات الافتراضية
                if (count == 0)
                {
                    string insertQuery = @"
                INSERT INTO settings_tbl
                (printer, setpass, delpass, phone, copies)
                VALUES
                (@printer, @setpass, @delpass, @phone, @copies)";

                    using (SqlCommand cmd = new SqlCommand(insertQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@printer", "Microsoft Print to PDF");
                        cmd.Parameters.AddWithValue("@setpass", "1");
                        cmd.Parameters.AddWithValue("@delpass", "2");
                        // The phone column is stored as NULL, not as an empty string.
                        cmd.Parameters.AddWithValue("@phone", DBNull.Value);
                        cmd.Parameters.AddWithValue("@copies", 3);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }


        // السيرفر واليوزر والباسورد المحفوظة في الإعدادات، مع قاعدة البيانات المطلوبة
        private static string SavedConnectionString(string database)
        {
            // Unwraps the Entity Framework connection string to its provider part and swaps in the
            // requested catalog, such as master for the existence check or the app database for
            // the script. Server and credentials stay as saved, and, unlike CanConnectToDatabase,
            // no timeout or certificate options are added.
            var efBuilder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(Properties.Settings.Default.mukatabatAppDBEntities);
            return new SqlConnectionStringBuilder(efBuilder.ProviderConnectionString) { InitialCatalog = database }.ConnectionString;
        }

        /// <summary>
        /// Returns true only if the server named in the EF string accepts a login to master. It
        /// proves the server and credentials work, not that the app database exists.
        /// </summary>
        internal static bool CanConnectToDatabase(string entityConnString)
        {
            try
            {
                // نتعامل مع settings.Default على أنه connectionString للـ Entity
                LogInfo("محاولة استخراج بيانات السيرفر من سطر الاتصال...");
                // A malformed string throws here and ends in the catch below as false.
                var efBuilder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(entityConnString);
                var sqlBuilder = new SqlConnectionStringBuilder(efBuilder.ProviderConnectionString);
                
                // نحاول الاتصال بـ master لاختبار صحة السيرفر واليوزر والباسورد
                sqlBuilder.InitialCatalog = "master";
                // Eight seconds keeps a startup check against an unreachable server short.
                sqlBuilder.ConnectTimeout = 8;
                sqlBuilder.TrustServerCertificate = true;
                sqlBuilder.PersistSecurityInfo = true;
                string testConn = sqlBuilder.ConnectionString;

                // Only the server name and user id are logged, never the password.
                LogInfo($"فحص الاتصال بالسيرفر: {sqlBuilder.DataSource} باستخدام اليوزر: {sqlBuilder.UserID}");

                using (var conn = new SqlConnection(testConn))
                {
                    conn.Open();
                    LogInfo("✅ نجح الاتصال بالسيرفر (قاعدة master متاحة).");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether parsing, network or login, becomes false with its message
                // logged.
                LogError("❌ فشل الاتصال بالسيرفر. السبب: " + ex.Message);
                return false;
            }
        }
        // ============= EVENT HANDLERS =============

        /// <summary>
        /// معالج الأخطاء غير المعالجة في UI Thread
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The handler returns after the dialog, so the application keeps running after a
            // UI-thread error.
            LogException("خطأ في UI Thread", e.Exception);
            MessageBox.Show($"حدث خطأ غير متوقع:\n{e.Exception.Message}\n\nتم حفظ التفاصيل في:\n{logFilePath}\n\nاتصل بالمبرمج: 07700000000",
                "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// معالج الأخطاء غير المعالجة في AppDomain
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case ex is null and LogException
            // writes "Unknown exception".
            var ex = e.ExceptionObject as Exception;
            LogException("خطأ غير معالج في AppDomain", ex);

            // The dialog is shown only when the runtime is ending the process. Otherwise the error
            // is only logged.
            if (e.IsTerminating)
            {
                LogError("البرنامج سينهى بشكل غير متوقع!");
                MessageBox.Show($"حدث خطأ حرج وسيتم إغلاق البرنامج:\n{ex?.Message ?? "خطأ غير معروف"}\n\nتم حفظ التفاصيل في:\n{logFilePath}\n\nاتصل بالمبرمج: 07700000000",
                    "خطأ حرج", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// عند إنهاء البرنامج
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            LogInfo("ProcessExit - البرنامج يتم إنهاؤه");
        }

        /// <summary>
        /// تهيئة نظام الـ Logging
        /// </summary>
        private static void InitializeLogger()
        {
            try
            {
                // استخدام مجلد AppData للحفظ (يضمن صلاحيات الكتابة)
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Logs go to AppData\MukatabatApp\Logs for the current user.
                string logFolder = Path.Combine(appDataPath, "MukatabatApp", "Logs");

                // إنشاء الـ folder إذا لم يكن موجوداً
                Directory.CreateDirectory(logFolder);

                // اسم الملف مع التاريخ
                string fileName = $"AppLog_{DateTime.Now:yyyy-MM-dd}.txt";
                // The date is taken once at startup, so a session that runs past midnight keeps
                // writing to the file of the day it started.
                logFilePath = Path.Combine(logFolder, fileName);

                // حذف الملفات القديمة (أكثر من 30 يوم)
                DeleteOldLogs(logFolder, 30);
            }
            catch
            {
                // في حالة فشل كل شيء، استخدام مجلد البرنامج
                logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppLog.txt");
            }
        }

        /// <summary>
        /// حذف الملفات القديمة
        /// </summary>
        private static void DeleteOldLogs(string logFolder, int daysToKeep)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(logFolder);
                var files = di.GetFiles("AppLog_*.txt");
                // With daysToKeep 30, a file created more than 30 days before this moment is
                // deleted.
                DateTime cutoffDate = DateTime.Now.AddDays(-daysToKeep);

                foreach (FileInfo file in files)
                {
                    // Age is judged by the file's creation time, not by the date in its name.
                    if (file.CreationTime < cutoffDate)
                    {
                        file.Delete();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// تسجيل رسالة INFO
        /// </summary>
        public static void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// تسجيل رسالة ERROR
        /// </summary>
        public static void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// تسجيل استثناء تفصيلي
        /// </summary>
        public static void LogException(string context, Exception ex)
        {
            // Null comes from CurrentDomain_UnhandledException when the thrown object isn't an
            // Exception.
            if (ex == null)
            {
                WriteLog("ERROR", $"{context}: Unknown exception");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{context}:");
            sb.AppendLine($"Message: {ex.Message}");
            sb.AppendLine($"Type: {ex.GetType().FullName}");

            if (ex.StackTrace != null)
            {
                sb.AppendLine($"StackTrace:");
                sb.AppendLine(ex.StackTrace);
            }

            // Only one level of inner exception is written. Deeper causes are not logged.
            if (ex.InnerException != null)
            {
                sb.AppendLine($"--- Inner Exception ---");
                sb.AppendLine($"Message: {ex.InnerException.Message}");
                sb.AppendLine($"Type: {ex.InnerException.GetType().FullName}");
                if (ex.InnerException.StackTrace != null)
                {
                    sb.AppendLine($"StackTrace:");
                    sb.AppendLine(ex.InnerException.StackTrace);
                }
            }

            WriteLog("EXCEPTION", sb.ToString());
        }

        /// <summary>
        /// كتابة الـ log إلى الملف
        /// </summary>
        private static void WriteLog(string level, string message)
        {
            try
            {
                // Multi-line messages such as exception dumps keep only one timestamp and level
                // tag, on their first line.
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
                // Before InitializeLogger sets the path this call throws and the catch discards
                // it, so early log calls are silently lost.
                File.AppendAllText(logFilePath, logEntry);
            }
            catch { }
        }

        // ============= LICENSING METHODS =============

        private static bool ValidateLicense()
        {
            // Returns true only when the license file exists, the clock hasn't moved back, and the
            // file decrypts, splits into four fields, carries a matching signature, hasn't expired
            // and matches this machine. Only on success is the last-run timestamp refreshed.
            try
            {
                LogInfo("بدء التحقق من الترخيص");

                // Looks only at this fixed AppData path. GenerateLicense writes its output
                // elsewhere.
                string licenseFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MukatabatApp",
                    "license.lic"
                );

                if (!File.Exists(licenseFile))
                {
                    LogInfo("ملف الترخيص غير موجود");
                    return false;
                }

                // ============= الحماية من التلاعب بالتاريخ =============
                LogInfo("التحقق من التلاعب بالتاريخ...");

                // Checked before the license is read, so a flagged clock blocks even a valid
                // license.
                if (DetectDateTampering())
                {
                    LogError("تم اكتشاف محاولة تغيير تاريخ النظام");
                    MessageBox.Show("⚠️ تم اكتشاف محاولة تغيير تاريخ النظام!\nالبرنامج لن يعمل.\n\nللمساعدة: 07700000000",
                        "تحذير أمني", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // قراءة الملف
                LogInfo("قراءة ملف الترخيص...");
                string encryptedLicense = File.ReadAllText(licenseFile);

                // فك التشفير مع معالجة الأخطاء
                string licenseData = "";
                try
                {
                    // Bad Base64, a different key or a corrupt block all throw, and the file is
                    // then deleted.
                    licenseData = Decrypt(encryptedLicense);
                    LogInfo("تم فك تشفير الترخيص بنجاح");
                }
                catch (Exception decEx)
                {
                    LogException("فشل فك التشفير", decEx);
                    File.Delete(licenseFile);
                    return false;
                }

                // Expected layout is name|machineId|yyyy-MM-dd|signature, as written by
                // GenerateLicense. Any extra fields after the fourth are ignored.
                string[] parts = licenseData.Split('|');
                if (parts.Length < 4)
                {
                    LogError("تنسيق الترخيص غير صحيح");
                    File.Delete(licenseFile);
                    return false;
                }

                string customerName = parts[0];
                string machineId = parts[1];
                // An unparseable date throws to the outer catch, which returns false and keeps the
                // file.
                DateTime expiryDate = DateTime.Parse(parts[2]);
                string signature = parts[3];

                LogInfo($"اسم العميل: {customerName}");
                LogInfo($"تاريخ الانتهاء: {expiryDate:yyyy-MM-dd}");

                // التحقق من التوقيع
                string computedSignature = GenerateSignature(customerName, machineId, expiryDate);
                // Recomputing from the three fields plus SECRET_KEY means any edit to the name, id
                // or date changes the expected signature.
                if (signature != computedSignature)
                {
                    LogError("التوقيع غير صحيح");
                    File.Delete(licenseFile);
                    MessageBox.Show("⚠️ الترخيص المحفوظ غير صحيح!\nسيتم حذفه. الرجاء الاتصال بالمبرمج: 07700000000",
                        "ترخيص تالف", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // التحقق من الانتهاء مباشرة - بدون StartDate
                if (DateTime.Now > expiryDate)
                {
                    // An expired license is the one rejection that keeps the file on disk.
                    LogError("انتهت صلاحية الترخيص");
                    MessageBox.Show("⚠️ انتهت صلاحية الترخيص\nالرجاء التواصل مع المبرمج للتجديد: 07700000000", "ترخيص منتهي", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // التحقق من Machine ID
                string currentMachineId = GetMachineId();
                // Compared against a fresh hash of this machine's hardware serials, so the same
                // file fails on another machine and is deleted.
                if (machineId != currentMachineId)
                {
                    LogError("معرف الجهاز غير متطابق");
                    File.Delete(licenseFile);
                    MessageBox.Show("⚠️ هذا الترخيص غير صالح لهذا الجهاز\nالرجاء الاتصال بالمبرمج: 07700000000", "ترخيص غير صالح", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // الترخيص صالح - حفظ آخر تشغيل
                UpdateLastRunDate();
                LogInfo("الترخيص صالح ✓");
                return true;
            }
            catch (Exception ex)
            {
                LogException("خطأ في ValidateLicense", ex);
                return false;
            }
        }

        /// <summary>
        /// Flags the clock when it reads more than two hours earlier than the last recorded
        /// successful run. For example, with a last run at 10:00, 07:59 is flagged and 08:01 is
        /// not.
        /// </summary>
        private static bool DetectDateTampering()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string timestamp = Path.Combine(appData, "MukatabatApp", ".timestamp");

                if (File.Exists(timestamp))
                {
                    string encryptedDate = File.ReadAllText(timestamp);
                    string decryptedDate = Decrypt(encryptedDate);
                    var lastRun = DateTime.Parse(decryptedDate);

                    // The two-hour margin absorbs small clock corrections and time-zone changes.
                    if (DateTime.Now < lastRun.AddHours(-2))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogException("خطأ في DetectDateTampering", ex);
                // A missing, corrupt or undecryptable timestamp counts as no tampering.
                return false;
            }
        }

        private static void UpdateLastRunDate()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string timestamp = Path.Combine(appData, "MukatabatApp", ".timestamp");
                // The folder already exists at this point because the license file was just found
                // in it.
                string encryptedDate = Encrypt(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                File.WriteAllText(timestamp, encryptedDate);
            }
            catch (Exception ex)
            {
                LogException("خطأ في UpdateLastRunDate", ex);
            }
        }

        public static string GetMachineId()
        {
            // Concatenates the first fixed non-USB disk serial, the first baseboard serial and the
            // first processor id, then hashes them.
            StringBuilder sb = new StringBuilder();

            try
            {
                // 1. Disk serial
                var diskSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media' AND InterfaceType<>'USB'");
                foreach (ManagementObject obj in diskSearcher.Get())
                {
                    // Only the first result of each query is used. A null property adds nothing.
                    sb.Append(obj["SerialNumber"]?.ToString().Trim() ?? "");
                    break;
                }

                // 2. Motherboard serial
                var boardSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (ManagementObject obj in boardSearcher.Get())
                {
                    sb.Append(obj["SerialNumber"]?.ToString().Trim() ?? "");
                    break;
                }

                // 3. Processor
                var cpuSearcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject obj in cpuSearcher.Get())
                {
                    sb.Append(obj["ProcessorId"]?.ToString().Trim() ?? "");
                    break;
                }
            }
            catch (Exception ex)
            {
                // On a WMI failure the text gathered so far is still hashed, so the id may differ
                // from one taken when the query succeeded.
                LogException("خطأ في GetMachineId", ex);
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes
                // leaves 64 characters.
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public static string GenerateSignature(string customerName, string machineId, DateTime expiryDate)
        {
            // The expiry is reduced to its day, so the signature matches the yyyy-MM-dd text that
            // the license stores and ValidateLicense parses back.
            string data = $"{customerName}|{machineId}|{expiryDate:yyyy-MM-dd}|{SECRET_KEY}";
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
                // A 32-byte hash becomes 44 Base64 characters, which never include the '|' field
                // separator.
                return Convert.ToBase64String(hash);
            }
        }

        public static void GenerateLicense(string customerName, string machineId, int validityDays)
        {
            // الترخيص يبدأ فوراً بدون start date
            DateTime expiryDate = DateTime.Now.AddDays(validityDays);

            // The date is truncated to its day. For example, 30 days from 15:00 stores the 30th
            // day's date, which is read back as its midnight, so use ends about 15 hours before
            // that exact moment.
            string signature = GenerateSignature(customerName, machineId, expiryDate);
            string licenseData = $"{customerName}|{machineId}|{expiryDate:yyyy-MM-dd}|{signature}";
            string encryptedLicense = Encrypt(licenseData);

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The customer name goes straight into the file name, so any character not allowed in
            // a file name makes WriteAllText throw.
            string licenseFile = Path.Combine(desktopPath, $"License_Restaurant_{customerName}.lic");

            File.WriteAllText(licenseFile, encryptedLicense);

            MessageBox.Show($"تم إنشاء الترخيص بنجاح:\n{licenseFile}", "نجح");
        }

        public static string Encrypt(string plainText)
        {
            // AES accepts only 16-, 24- or 32-byte keys, so the UTF-8 form of the configured key
            // must have one of those lengths or setting Key throws.
            byte[] keyBytes = Encoding.UTF8.GetBytes(SECRET_KEY);

            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                // A fresh random IV per call means encrypting the same text twice gives different
                // output.
                aes.GenerateIV();

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (var ms = new MemoryStream())
                {
                    // The 16-byte IV is written in clear ahead of the ciphertext, and Decrypt
                    // reads it from there.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }
                    // ToArray is read only after the writer and CryptoStream are disposed, which
                    // flushes the final padded block.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            // Invalid Base64 throws here. Callers catch it and treat the input as corrupt.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            byte[] keyBytes = Encoding.UTF8.GetBytes(SECRET_KEY);

            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes;
                // The IV length must match the 16 bytes written first by Encrypt.
                byte[] iv = new byte[16];
                Array.Copy(cipherBytes, 0, iv, 0, iv.Length);
                aes.IV = iv;

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                // The ciphertext starts right after the IV. With the wrong key, padding removal
                // usually throws while reading.
                using (var ms = new MemoryStream(cipherBytes, iv.Length, cipherBytes.Length - iv.Length))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }


    }
}
