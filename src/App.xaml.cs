/*
 * Downloads a resource package when the application starts and keeps its stream in the static
 * resStream. Only after that download completes does it create the Flyout as the root visual, so
 * the Flyout can read localized assemblies from the stream. When no debugger is attached,
 * unhandled exceptions are marked handled and raised as a script Error on the hosting page.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Browser;

namespace SearchOptionsFlyout
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once, in wc_OpenReadCompleted. Flyout.Load reads the localization assemblies from
        /// this stream, so it must be set before any Flyout can load.
        /// </summary>
        public static Stream resStream;

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void wc_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            resStream = e.Result;

            this.RootVisual = new Flyout();
        }

        /// <summary>
        /// Download the desired culture files (OpenReadCompleted event handler sets this.RootVisual after files are downloaded)
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += wc_OpenReadCompleted;
            wc.OpenReadAsync(new Uri("https://resources.example/SearchOptionsFlyoutLoc.xap"));
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                e.Handled = true;
                // Reporting is deferred through the dispatcher, so the page call runs after this
                // handler returns.
                Deployment.Current.Dispatcher.BeginInvoke(() => this.ReportErrorToDOM(e));
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Backslashes are doubled first, so the "\\n" inserted for line breaks is not
                // doubled again. Double quotes become single quotes so they cannot end the script
                // string literal. For example, C:\a"b becomes C:\\a'b.
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", "\\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
