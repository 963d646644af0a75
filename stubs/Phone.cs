// Stand-in for the phone and its Forms renderer (Xamarin.Forms.Platform.Android is not available):
// one main thread that runs BeginInvokeOnMainThread and StartTimer work as a phone's does, the
// system resources, the idiom, pages shown marked IsPlatformEnabled, and alerts and action sheets
// printed and answered from a queue that a caller fills (the Cancel answer when it is empty).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace EzConnectMobile.Stubs
{
    public static class Phone
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        static Thread _mainThread;

        /// <summary>Answers for the next alerts and action sheets, in order: a button's text.</summary>
        public static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();

        /// <summary>Set while the app keeps the screen on.</summary>
        public static bool ScreenKeptOn { get; set; }

        /// <summary>Starts the main thread and sets up Forms on it, as Forms.Init does on a phone.</summary>
        public static void Start(bool tablet)
        {
            // The app's personal documents folder, which a phone always has.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
            _mainThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
                foreach (var action in Work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = "main" };
            _mainThread.Start();
            Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices();
                Device.SetIdiom(tablet ? TargetIdiom.Tablet : TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                MessagingCenter.Subscribe<Page, AlertArguments>(Work, Page.AlertSignalName, (page, alert) =>
                {
                    string answer = Next(alert.Cancel);
                    Console.WriteLine($"[alert] {alert.Title}: {alert.Message} [{alert.Accept}|{alert.Cancel}] -> {answer}");
                    alert.SetResult(answer != null && answer == alert.Accept);
                });
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(Work, Page.ActionSheetSignalName, (page, sheet) =>
                {
                    string answer = Next(sheet.Cancel);
                    Console.WriteLine($"[sheet] {sheet.Title}: {string.Join("|", sheet.Buttons)} -> {answer}");
                    sheet.SetResult(answer);
                });
            });
        }

        static string Next(string cancel) => Answers.TryDequeue(out string answer) ? answer : cancel;

        /// <summary>Shows the app's main page and each modal page it pushes, as the renderer does.</summary>
        public static void Show(Application app)
        {
            Enable(app.MainPage);
            if (app.MainPage is TabbedPage tabs)
            {
                Console.WriteLine("[tabs] " + string.Join(", ", tabs.Children.Select(c => c.Title)));
            }
            app.ModalPushed += (sender, e) =>
            {
                Enable(e.Modal);
                Console.WriteLine("[modal] " + Shown(e.Modal).GetType().Name);
                Shown(e.Modal).SendAppearing();
            };
            app.ModalPopped += (sender, e) => Shown(e.Modal).SendDisappearing();
        }

        static Page Shown(Page page) => page is NavigationPage navigation ? navigation.CurrentPage : page;

        static void Enable(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation)
            {
                Enable(navigation.CurrentPage);
            }
            if (page is TabbedPage tabs)
            {
                foreach (var child in tabs.Children)
                {
                    Enable(child);
                }
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        public static T Invoke<T>(Func<T> function)
        {
            if (Thread.CurrentThread == _mainThread)
            {
                return function();
            }
            var result = new TaskCompletionSource<T>();
            Work.Add(() =>
            {
                try { result.SetResult(function()); }
                catch (Exception e) { result.SetException(e); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        /// <summary>Keeps the calling thread until the main thread ends.</summary>
        public static void Run() => _mainThread.Join();

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => Work.Add(() => callback(state));
            public override void Send(SendOrPostCallback callback, object state) => Invoke(() => callback(state));
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => Thread.CurrentThread != _mainThread;
            /// <summary>
            /// Always Light in this stub, whereas Android reports the system's light or dark
            /// setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => Work.Add(action);
            public Ticker CreateTicker() => new PhoneTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
                }
            }
            /// <summary>
            /// Returns fixed sizes of 22, 18 and 14 for every element type, whereas the Android
            /// platform works out sizes for each element.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
                => size == NamedSize.Large ? 22 : size == NamedSize.Medium ? 18 : 14;
            public Color GetNamedColor(string name) => Color.Default;
            /// <summary>
            /// Throws in this stub, whereas the Android platform downloads the stream from the URI.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            /// <summary>
            /// Throws in this stub, whereas Android returns the app's isolated store.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Work.Add(() =>
                {
                    if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else timer.Dispose();
                }), null, interval, Timeout.InfiniteTimeSpan);
            }
            public void QuitApplication() => Work.CompleteAdding();
            /// <summary>
            /// Every view measures 100 by 40 in this stub, whereas Android measures the native view
            /// against the constraints.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
        }

        class PhoneTicker : Ticker
        {
            Timer _timer;
            protected override void EnableTimer() => _timer = new Timer(_ => Work.Add(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => _timer?.Dispose();
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
