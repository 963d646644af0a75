using System;
using System.IO;
using System.Linq;
using System.Threading;
using EzConnectMobile.Stubs;
using EzConnectMobileForms;
using EzConnectMobileForms.Droid;
using Xamarin.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EzConnectMobile.Tests
{
    /// <summary>
    /// Starts the app through the head's start, in a home folder of its own, and works its pages
    /// as a user would. Each test runs in a process of its own (tests/run).
    /// </summary>
    public class TestApp
    {
        public readonly App App;
        readonly StringWriter _output = new StringWriter();

        public TestApp(bool tablet = false, string panels = null)
        {
            string home = Path.Combine(Path.GetTempPath(), "ezconnect-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            if (panels != null)
            {
                string file = Path.Combine(home, "panels.json");
                File.WriteAllText(file, panels);
                Environment.SetEnvironmentVariable("EZCONNECT_PANELS", file);
            }
            Console.SetOut(TextWriter.Synchronized(_output));
            App = MainActivity.Start(tablet);
        }

        /// <summary>What the phone printed: tabs, modal pages, alerts and action sheets with their answers.</summary>
        public string Said => _output.ToString();

        public static T OnMain<T>(Func<T> function) => Phone.Invoke(function);

        public static void OnMain(Action action) => Phone.Invoke(action);

        /// <summary>The answers to the next alerts and action sheets.</summary>
        public static void Answer(params string[] answers)
        {
            foreach (var answer in answers)
            {
                Phone.Answers.Enqueue(answer);
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!OnMain(condition))
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>The tab page of type T.</summary>
        public T Tab<T>() where T : Page
            => OnMain(() => ((TabbedPage)App.MainPage).Children.Select(c => ((NavigationPage)c).CurrentPage).OfType<T>().Single());

        /// <summary>The page of type T on top of the modal stack, once shown.</summary>
        public T Modal<T>() where T : Page
        {
            T page = null;
            WaitUntil(() => (page = App.MainPage.Navigation.ModalStack.Select(m => ((NavigationPage)m).CurrentPage).OfType<T>().LastOrDefault()) != null);
            return page;
        }

        public bool ModalOpen => OnMain(() => App.MainPage.Navigation.ModalStack.Count > 0);

        public static T View<T>(Page page, string name) where T : Element => OnMain(() => page.FindByName<T>(name));

        public static string Text(Page page, string name) => OnMain(() => page.FindByName<Label>(name).Text);

        public static void Tap(Page page, string name) => OnMain(() => page.FindByName<Button>(name).SendClicked());

        public static void Type(Page page, string name, string text) => OnMain(() => page.FindByName<Entry>(name).Text = text);

        /// <summary>Focuses an entry or picker, sets it, and leaves it.</summary>
        public static void Edit(Page page, string name, Action<VisualElement> change)
        {
            OnMain(() =>
            {
                var view = page.FindByName<VisualElement>(name);
                view.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                change(view);
                view.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            });
        }

        /// <summary>Picks a row of the page's list.</summary>
        public static void PickRow(Page page, int row)
        {
            OnMain(() =>
            {
                var list = page.FindByName<ListView>("listView");
                list.SelectedItem = ((System.Collections.IList)list.ItemsSource)[row];
            });
        }

        public static SimulatedPanel Panel(int index) => SimulatedPanel.All[index];

        /// <summary>Scans from the Connection tab and picks the panel; types the PIN where asked.</summary>
        public ScanForDevicesPage Pick(int index, string pin = null)
        {
            Tap(Tab<PanelConnectionPage>(), "buttonConnect");
            var scan = Modal<ScanForDevicesPage>();
            var list = View<ListView>(scan, "listView");
            WaitUntil(() => ((System.Collections.IList)list.ItemsSource).Count > index);
            PickRow(scan, index);
            if (pin != null)
            {
                Type(scan, "entryPassword", pin);
                Tap(scan, "buttonEnterPassword");
            }
            return scan;
        }

        /// <summary>Connects to the panel with its PIN and waits for its settings to load.</summary>
        public void Connect(int index = 0, string pin = "123456")
        {
            Pick(index, pin);
            WaitUntil(() => !ModalOpen && Text(Tab<PanelConnectionPage>(), "labelConnStatus") == "Connected");
        }
    }
}
