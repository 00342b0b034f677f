using System;
using System.Threading.Tasks;
using System.Windows;

namespace NorleRio
{
    /// <summary>程序入口：先登录（或读取已保存的会话），再打开主窗口。</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // The sign-in dialog is shown before and after the main window, so only an explicit
            // Shutdown ends the program.
            new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The saved licence is verified in the background; one the server refuses is cleared.
            Task.Run(() =>
            {
                string message;
                CryptoLicense.VerifyOnline(CryptoLicense.LoadLocalLicense(), out message);
            });

            var session = CryptoLicense.LoadAuth();
            // AuthWindow's own rule: only a locked, non-blank nickname skips the sign-in dialog.
            if (session == null || !session.NicknameLocked || string.IsNullOrWhiteSpace(session.Nickname))
                session = SignIn(null);
            if (session == null)
            {
                Shutdown();
                return;
            }

            var main = new MainWindow(session.Nickname);
            main.Closed += (s, a) => Shutdown();
            main.Show();
        }

        /// <summary>Shows AuthWindow as a dialog; null when it was cancelled.</summary>
        internal static AuthSession SignIn(Window owner)
        {
            var auth = new AuthWindow { Owner = owner };
            return auth.ShowDialog() == true ? auth.ResultSession : null;
        }
    }
}
