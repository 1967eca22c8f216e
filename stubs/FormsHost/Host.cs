// Stand-in for the phone that runs a Xamarin.Forms app: a 360x640 portrait screen printed as
// text, taps, typing, the back button and alert answers read as typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    public class Host
    {
        static readonly MainLoop loop = new MainLoop();
        static Host current;
        readonly TextWriter output;
        /// <summary>
        /// The screen is always a fixed 360 by 640 portrait rectangle, whatever size a real phone
        /// would report.
        /// </summary>
        readonly Rectangle screen = new Rectangle(0, 0, 360, 640);
        NavigationPage observedNavigation;
        Page shownNavigationPage;
        Page shownPage;
        AlertArguments pendingAlert;

        Host(TextWriter output)
        {
            this.output = output;
        }

        public Application App { get; private set; }

        /// <summary>
        /// Exceptions that reached the main loop; on a phone each would close the app.
        /// </summary>
        public List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>
        /// The page the user sees: the top popup, else the current page of the main page.
        /// </summary>
        public Page TopPage => (Page)PopupNavigation.Instance.PopupStack.LastOrDefault() ?? CurrentPage(App.MainPage);

        /// <summary>
        /// Starts the app made by createApp on this phone, as the phone does when it is opened.
        /// </summary>
        public static Host Start(Func<Application> createApp, TextWriter output = null)
        {
            if (current != null)
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(current, Page.AlertSignalName);
                loop.Failed -= current.Errors.Add;
            }
            var host = current = new Host(output ?? Console.Out);
            loop.Failed += host.Errors.Add;
            loop.Failed += e => host.output.WriteLine("[exception] " + e);
            loop.Send(() =>
            {
                Device.PlatformServices = new PlatformServices(loop);
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<IDeserializer, PropertiesDeserializer>();
                // Popups left over from an earlier Start are cleared, as a freshly opened app has
                // none.
                PopupNavigation.Instance.PopAllAsync();
                MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, alert) =>
                {
                    host.pendingAlert = alert;
                    host.output.WriteLine($"ALERT {alert.Title}: {alert.Message} (yes: {alert.Accept} / no: {alert.Cancel})");
                });
                host.App = createApp();
                host.App.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(Application.MainPage))
                    {
                        host.ShowMainPage();
                    }
                };
                host.ShowMainPage();
            });
            host.Settle();
            return host;
        }

        /// <summary>
        /// Runs typed commands, one after the other: tap TEXT, type PLACEHOLDER TEXT, back, yes,
        /// no, wait SECONDS, show. The screen is printed when the page on top changes.
        /// </summary>
        public void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                var parts = command.Trim().Split(new[] { ' ' }, 2);
                var argument = parts.Length > 1 ? parts[1] : string.Empty;
                switch (parts[0])
                {
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture)));
                        break;
                    case "show":
                        loop.Send(() => Print(true));
                        continue;
                    case "":
                        continue;
                    default:
                        loop.Send(() => Run(parts[0], argument));
                        break;
                }
                Settle();
            }
        }

        void Run(string verb, string argument)
        {
            Prepare();
            switch (verb)
            {
                case "tap":
                    Tap(argument);
                    break;
                case "type":
                    var words = argument.Split(new[] { ' ' }, 2);
                    var entry = Visible(TopPage).OfType<Entry>().FirstOrDefault(e => e.Placeholder == words[0]);
                    if (entry == null)
                    {
                        output.WriteLine($"no entry '{words[0]}' on screen");
                        return;
                    }
                    // The whole text is set at once, so TextChanged fires once and Completed never
                    // fires, unlike typing on a phone's keyboard, which changes the text key by
                    // key.
                    entry.Text = words.Length > 1 ? words[1] : string.Empty;
                    break;
                case "back":
                    var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
                    if (popup != null)
                    {
                        if (!popup.SendBackButtonPressed())
                        {
                            PopupNavigation.Instance.PopAsync();
                        }
                    }
                    else if (!App.MainPage.SendBackButtonPressed())
                    {
                        output.WriteLine("(back on the first page: the app would close)");
                    }
                    break;
                case "yes":
                case "no":
                    if (pendingAlert == null)
                    {
                        output.WriteLine("no alert is open");
                        return;
                    }
                    var alert = pendingAlert;
                    pendingAlert = null;
                    alert.SetResult(verb == "yes");
                    break;
                default:
                    output.WriteLine($"unknown command '{verb}' (tap, type, back, yes, no, wait, show, quit)");
                    break;
            }
        }

        /// <summary>
        /// Taps where the element with that text or image name is: the topmost enabled button or
        /// tap gesture under its centre takes the tap, as a finger's would.
        /// </summary>
        void Tap(string text)
        {
            var target = Visible(TopPage).FirstOrDefault(e => Text(e) == text || ImageName(e) == text);
            if (target == null)
            {
                output.WriteLine($"nothing shows '{text}'");
                return;
            }
            var bounds = AbsoluteBounds(target);
            var centre = new Point(bounds.Center.X, bounds.Center.Y);
            // Hit testing stands in for the platform's touch routing: Visible lists children after
            // their parents, so the last tappable element that contains the centre is the
            // innermost one. If none contains it, the nearest tappable ancestor of the target
            // takes the tap.
            var hit = Visible(TopPage).LastOrDefault(e => IsTappable(e) && AbsoluteBounds(e).Contains(centre))
                ?? Ancestors(target).FirstOrDefault(IsTappable);
            if (hit == null || !hit.IsEnabled)
            {
                return;
            }
            if (hit is Button button)
            {
                // Only Clicked and the button's command are raised here; a real press also sends
                // Pressed and Released.
                button.SendClicked();
            }
            else if (hit is ImageButton imageButton)
            {
                imageButton.SendClicked();
            }
            else
            {
                foreach (var gesture in ((View)hit).GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    gesture.SendTapped((View)hit);
                }
            }
        }

        static IEnumerable<VisualElement> Ancestors(VisualElement e)
        {
            for (; e != null; e = e.Parent as VisualElement)
            {
                yield return e;
            }
        }

        static bool IsTappable(VisualElement e) => e is Button || e is ImageButton || (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true;

        static Rectangle AbsoluteBounds(VisualElement e)
        {
            var bounds = e.Bounds;
            for (var parent = e.Parent as VisualElement; parent != null && !(parent is Page); parent = parent.Parent as VisualElement)
            {
                bounds = bounds.Offset(parent.X, parent.Y);
            }
            return bounds;
        }

        /// <summary>
        /// Every visible element below root, parents first.
        /// </summary>
        static IEnumerable<VisualElement> Visible(Element root)
        {
            foreach (var child in ((IElementController)root).LogicalChildren)
            {
                if (child is VisualElement visual && visual.IsVisible)
                {
                    yield return visual;
                    foreach (var descendant in Visible(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        static string Text(Element e) => (e as Label)?.Text ?? (e as Button)?.Text;

        static string ImageName(Element e)
        {
            var file = ((e as Image)?.Source ?? (e as ImageButton)?.Source) as FileImageSource;
            return file == null ? null : Path.GetFileNameWithoutExtension(file.File);
        }

        static Page CurrentPage(Page page) => page is IPageContainer<Page> container ? CurrentPage(container.CurrentPage) : page;

        /// <summary>
        /// The phone's part in showing a page: its views get a platform, it is laid out on the
        /// screen and told that it appears.
        /// </summary>
        void ShowMainPage()
        {
            // Appearing and Disappearing are raised here by the host, on each change of MainPage
            // and of a NavigationPage's CurrentPage, where a real platform raises them itself.
            shownPage?.SendDisappearing();
            if (observedNavigation != null)
            {
                observedNavigation.PropertyChanged -= OnNavigationChanged;
            }
            shownPage = App.MainPage;
            observedNavigation = App.MainPage as NavigationPage;
            shownNavigationPage = observedNavigation?.CurrentPage;
            if (observedNavigation != null)
            {
                observedNavigation.PropertyChanged += OnNavigationChanged;
            }
            Prepare();
            App.MainPage.SendAppearing();
        }

        void OnNavigationChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationPage.CurrentPage))
            {
                // The page that was on top disappears, whether it was covered, popped or replaced.
                shownNavigationPage?.SendDisappearing();
                shownNavigationPage = observedNavigation.CurrentPage;
                Prepare();
                shownNavigationPage.SendAppearing();
            }
        }

        void Prepare()
        {
            foreach (var page in new[] { App.MainPage }.Concat(PopupNavigation.Instance.PopupStack))
            {
                Enable(page);
                page.Layout(screen);
                Relayout(page);
            }
        }

        static void Enable(Element element)
        {
            if (element is IVisualElementController visual)
            {
                visual.IsPlatformEnabled = true;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }

        static void Relayout(Element element)
        {
            (element as Page)?.ForceLayout();
            (element as Layout)?.ForceLayout();
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Relayout(child);
            }
        }

        Page printedPage;

        /// <summary>
        /// Waits for what the last command set going, then prints the screen if its page changed.
        /// </summary>
        void Settle()
        {
            // A fixed 100 ms pause stands in for waiting on the app; work that is still running
            // after it shows up only at a later print.
            Thread.Sleep(100);
            loop.Send(() => Print(false));
        }

        void Print(bool always)
        {
            var top = TopPage;
            if (!always && top == printedPage)
            {
                return;
            }
            printedPage = top;
            Prepare();
            var page = CurrentPage(App.MainPage);
            output.WriteLine($"== {Name(page)} ==");
            PrintChildren(page);
            foreach (var popup in PopupNavigation.Instance.PopupStack)
            {
                output.WriteLine($"== popup {Name(popup)} ==");
                PrintChildren(popup);
            }
        }

        static string Name(Page page) => page.GetType().IsGenericType
            ? page.GetType().Name.Split('`')[0] + "<" + string.Join(",", page.GetType().GetGenericArguments().Select(t => t.Name)) + ">"
            : page.GetType().Name;

        /// <summary>
        /// One line a layout: its texts, [buttons], {entries} and (images), with a colour mark for
        /// green or red and "off" for what is disabled.
        /// </summary>
        void PrintChildren(Element parent)
        {
            var line = new List<string>();
            foreach (var child in ((IElementController)parent).LogicalChildren.OfType<VisualElement>().Where(v => v.IsVisible))
            {
                var token = Token(child);
                if (token == null)
                {
                    Flush(line);
                    PrintChildren(child);
                }
                else if (token.Length > 0)
                {
                    line.Add(token + Mark(child));
                }
            }
            Flush(line);
        }

        void Flush(List<string> line)
        {
            if (line.Count > 0)
            {
                output.WriteLine("  " + string.Join("  ", line));
                line.Clear();
            }
        }

        static string Token(VisualElement e)
        {
            switch (e)
            {
                case Label label:
                    return label.Text ?? string.Empty;
                case Button button:
                    return string.IsNullOrEmpty(button.Text) ? string.Empty : $"[{button.Text}]";
                case ImageButton imageButton:
                    return ImageName(imageButton) == null ? string.Empty : $"[({ImageName(imageButton)})]";
                case Image image:
                    return ImageName(image) == null ? string.Empty : $"({ImageName(image)})";
                case Entry entry:
                    return $"{{{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}}}";
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "(...)" : string.Empty;
                default:
                    return null;
            }
        }

        static string Mark(VisualElement e)
        {
            var colour = (e as Label)?.TextColor ?? e.BackgroundColor;
            var mark = colour == Color.Green ? "(green)" : colour == Color.Red ? "(red)" : string.Empty;
            return e.IsEnabled || e is Label ? mark : mark + "(off)";
        }
    }
}
