using System;
using System.Linq;
using EzConnectMobile.Stubs;

namespace EzConnectMobileForms.Droid
{
    /// <summary>
    /// The start: what the Android launcher and MainActivity do, on the phone stand-in.
    /// </summary>
    public class MainActivity
    {
        /// <summary>Sets up the phone, creates the App on its main thread and starts it.</summary>
        public static App Start(bool tablet)
        {
            Phone.Start(tablet);
            return Phone.Invoke(() =>
            {
                var app = new App();
                Phone.Show(app);
                app.SendStart();
                return app;
            });
        }

        static void Main(string[] args)
        {
            Start(args.Contains("--tablet"));
            Phone.Run();
        }
    }
}
