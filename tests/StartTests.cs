/*
 * Runs Program.Main in a separate AppDomain that reads either the shipped configuration file or a
 * copy without the PrintTicketAuto setting. Code in that domain closes every open form on the
 * first Idle, so Main returns, and then stores the window caption and the thread cultures as
 * domain data for the test to read. NewForm gives the other test classes a MainForm with fixed
 * settings. Parallel runs are disabled because the tests set process-wide environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerCash.Tests
{
    public class StartTests
    {
        static string ShippedConfig
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagerCash.exe.config"); }
        }

        /// <summary>
        /// Runs Program.Main as the program does, in a domain that reads the given configuration
        /// file; the first idle moment closes what it opened, so Main returns.
        /// </summary>
        static AppDomain RunMain(string config_file)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            setup.ConfigurationFile = config_file;
            // The new domain reads config_file as its configuration file, so Main sees its
            // settings instead of the test runner's.
            AppDomain domain = AppDomain.CreateDomain("ManagerCash", null, setup);
            // The static method runs inside the new domain, so the static state and thread culture
            // it records belong there.
            domain.DoCallBack(RunMainHere);
            return domain;
        }

        static void RunMainHere()
        {
            // Idle fires once the message loop is empty, after the form is shown, so closing the
            // forms then ends Main.
            Application.Idle += delegate
            {
                // ToArray copies the list first, because closing a form removes it from OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
            };
            // Main is static and non-public, so it is found by reflection and called with no
            // arguments.
            typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            // A null MF means Main stopped before making the form; the missing-setting test
            // expects a null caption.
            AppDomain.CurrentDomain.SetData("caption", Program.MF == null ? null : Program.MF.Text);
            AppDomain.CurrentDomain.SetData("culture", Thread.CurrentThread.CurrentCulture.Name + " " + Thread.CurrentThread.CurrentUICulture.Name);
        }

        internal static MainForm NewForm()
        {
            // Uses the same ports as the reader tests, 1 for the card reader and 2 for the barcode
            // reader.
            return new MainForm("ManagerCash", "en-US", "http://localhost/manager", "http://localhost/cashdesk", "http://localhost/terminal", "1", 1, 0xFFFFFFFF, 2, false);
        }

        [Fact]
        public void MainOpensTheFormWithTheShippedSettings()
        {
            AppDomain domain = RunMain(ShippedConfig);
            Assert.Equal("ManagerCash - 1", domain.GetData("caption"));
            Assert.Equal("en-US en-US", domain.GetData("culture"));
        }

        [Fact]
        public void MainStopsBeforeAnyFormWhenASettingIsMissing()
        {
            XDocument config = XDocument.Load(ShippedConfig);
            config.Descendants("add").Single(e => (string)e.Attribute("key") == "PrintTicketAuto").Remove();
            string config_file = Path.GetTempFileName();
            config.Save(config_file);
            // Read before the temporary file is deleted, while the domain's data is still current.
            object caption = RunMain(config_file).GetData("caption");
            File.Delete(config_file);
            Assert.Null(caption);
        }
    }
}
