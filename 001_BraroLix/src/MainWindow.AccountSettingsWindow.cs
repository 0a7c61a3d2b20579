/*
 * Builds and opens the modal settings window entirely from local functions and closures, so its
 * state lives in captured variables: the theme brushes, the region list, the row whose colour is
 * being edited and a one-second save timer. The theme brushes are created once and recoloured in
 * place by ApplyDialogColours, so controls holding them follow theme changes without being
 * rebuilt. A single HSV slider panel is moved into whichever colour row is open. Slider moves pass
 * through editColour to that row's SetColour, which rewrites the custom colours, reapplies the
 * theme and restarts the timer. Preset chips and Clear save at once, and closing the window
 * flushes any pending write.
 */
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BraroLix;

public partial class MainWindow : Window
{
    void ShowAccountSettings()
    {
        // These brush instances are shared. ApplyDialogColours changes their Color instead of
        // replacing them, so every control given one repaints when the theme changes.
        var mutedBrush = new SolidColorBrush(Color.Parse(_activeTheme.MutedText));
        var textBrush = new SolidColorBrush(Color.Parse(_activeTheme.Text));
        var accentBrush = new SolidColorBrush(Color.Parse(_activeTheme.Accent));
        var controlBrush = new SolidColorBrush(Color.Parse(_activeTheme.ControlBackground));
        var accentTextBrush = new SolidColorBrush(Color.Parse(_activeTheme.AccentText));
        var outlineBrush = new SolidColorBrush(Color.Parse(_activeTheme.AccentBorder));
        var regionStatus = new TextBlock();
        // Holds the list last given to the combo box, so RefreshRegions can compare element by
        // element and skip a rebuild when nothing changed.
        RegionChoice[] regionChoices = Array.Empty<RegionChoice>();
        // Set while ItemsSource and SelectedItem are replaced in code, so the SelectionChanged
        // handler does not save that as a user choice.
        var refreshingRegions = false;
        var region = new ComboBox { Width = 178, MaxWidth = 300, MaxDropDownHeight = 180 };
        // Builds the list as AUTO first, then the directory regions in order. A saved region
        // missing from the directory, say "X", is appended as "Unavailable (X)", so it stays
        // visible and selected instead of silently changing.
        void RefreshRegions()
        {
            regionStatus.Text = CurrentRelayDescription();
            var choices = new[] { new RegionChoice("AUTO", "Automatic · lowest latency") }
                .Concat(_relayDirectory.Regions.Select(candidate => new RegionChoice(candidate.Id, candidate.Name))).ToArray();
            if (!choices.Any(choice => choice.Id == _uiSettings.Region))
            {
                choices = choices.Concat([new RegionChoice(_uiSettings.Region, $"Unavailable ({_uiSettings.Region})")]).ToArray();
            }
            if (choices.SequenceEqual(regionChoices))
            {
                return;
            }
            refreshingRegions = true;
            regionChoices = choices;
            region.ItemsSource = choices;
            // First cannot fail here, because the saved region was appended above whenever no
            // other entry matched it.
            region.SelectedItem = choices.First(choice => choice.Id == _uiSettings.Region);
            refreshingRegions = false;
        }
        // Runs before the handler is attached, so the initial selection does not trigger a
        // preference change.
        RefreshRegions();
        region.SelectionChanged += (_, _) =>
        {
            if (refreshingRegions || region.SelectedItem is not RegionChoice choice)
            {
                return;
            }
            RememberPreference(preferences => preferences.Region = choice.Id);
            OnRelayPreferenceChanged();
        };
        var dialog = new Window
        {
            Title = "Settings", Width = 420, CanResize = false, SizeToContent = SizeToContent.Height,
            Background = ThemeBackground
        };
        TextBlock UninstallStatusText() => new()
        {
            IsVisible = false,
            Text = string.Empty,
            Foreground = outlineBrush,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        Border Separator()
        {
            var separator = new Border();
            separator.Height = 1;
            separator.Background = outlineBrush;
            separator.Opacity = 0.5;
            return separator;
        }

        async void ReportBugRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => await ShowReportBugDialogAsync(dialog);
        async void LicenceRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => await ShowLicenceAgreementDialogAsync(dialog);
        void OpenLogFolderRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenLogFolder();

        var uninstallStatus = UninstallStatusText();

        // Shows the status line first so each outcome below has somewhere to report. The
        // uninstaller is looked for only beside the app's own binaries.
        void UninstallRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            uninstallStatus.IsVisible = true;
            var uninstaller = Path.Combine(AppContext.BaseDirectory, "BelrevanUninstall.exe");
            if (!File.Exists(uninstaller))
            {
                uninstallStatus.Text =
                    "Uninstaller not found. You can remove a portable copy by closing Belrevan and deleting its folder.";
                return;
            }

            try
            {
                // Registered before Process.Start, so the listener is already in place by the time
                // the uninstaller runs.
                ListenForUninstallCloseRequest(dialog);
                var startInfo = new ProcessStartInfo(uninstaller)
                {
                    UseShellExecute = true,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                // Process.Start can return null when no new process is started, which is reported
                // the same way as a launch failure. The using releases only this Process object,
                // not the running uninstaller.
                using var process = Process.Start(startInfo);
                uninstallStatus.Text = process == null
                    ? "Could not open the uninstaller. Try running BelrevanUninstall.exe from the app folder."
                    : "In the uninstaller, choose Close Belrevan and continue if offered. Otherwise close Belrevan before uninstalling.";
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                Log($"WARNING: Could not launch uninstaller ({ex.GetType().Name}).");
                uninstallStatus.Text =
                    "Could not open the uninstaller. Try running BelrevanUninstall.exe from the app folder.";
            }
        }

        // Automatic changes are debounced; closing flushes a pending write.
        var saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Stopping first keeps a queued tick from writing a second time after this explicit save.
        void SaveNow()
        {
            saveTimer.Stop();
            SaveUiSettings();
        }
        saveTimer.Tick += (_, _) => SaveNow();
        // The timer is still running only while a change is waiting for its tick. Otherwise the
        // last change was already written and the tick stopped the timer.
        dialog.Closed += (_, _) =>
        {
            if (saveTimer.IsEnabled)
            {
                SaveNow();
            }
        };

        // One shared panel holding the three sliders and the readability note. It is moved into
        // the slot of the row being edited.
        var editor = new StackPanel();
        // Null whenever no row is being edited, so slider changes, including the start values set
        // in code, write nothing.
        Action<Color>? editColour = null;

        // Appends a caption, slider and value row to the editor as a side effect and returns the
        // slider. The resource keys override the slider template's sizes and brushes. With a
        // gradient, both track fills go transparent and a non-hit-testable Border in the same Grid
        // cell shows the gradient, so pointer input still reaches the slider. Its 8-pixel margin
        // is half the 16-pixel thumb.
        Slider Drag(string label, int maximum, string unit, IBrush? gradient = null)
        {
            var slider = new Slider { Maximum = maximum, SmallChange = 1, LargeChange = 10, MinWidth = 0 };
            AutomationProperties.SetName(slider, label);
            var caption = Caption(label, true);
            caption.VerticalAlignment = VerticalAlignment.Center;
            var reading = Caption($"0{unit}", true);
            reading.TextAlignment = TextAlignment.Right;
            reading.VerticalAlignment = VerticalAlignment.Center;
            slider.Resources["SliderHorizontalHeight"] = 30.0;
            slider.Resources["SliderPreContentMargin"] = new GridLength(7);
            slider.Resources["SliderPostContentMargin"] = new GridLength(7);
            slider.Resources["SliderHorizontalThumbWidth"] = 16.0;
            slider.Resources["SliderHorizontalThumbHeight"] = 16.0;
            slider.Resources["SliderThumbCornerRadius"] = new CornerRadius(8);
            slider.Resources["SliderTrackThemeHeight"] = 3.0;
            // The empty string yields the base key, and the other two cover hover and press.
            foreach (var state in new[] { "", "PointerOver", "Pressed" })
            {
                slider.Resources["SliderThumbBackground" + state] = accentBrush;
                slider.Resources["SliderTrackFill" + state] = gradient == null ? outlineBrush : Brushes.Transparent;
                slider.Resources["SliderTrackValueFill" + state] = gradient == null ? accentBrush : Brushes.Transparent;
            }
            var track = new Grid();
            if (gradient != null)
            {
                track.Children.Add(new Border
                {
                    Background = gradient, Height = 3, Margin = new Thickness(8, 0), CornerRadius = new CornerRadius(2),
                    VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
                });
            }
            track.Children.Add(slider);
            void ShowValue()
            {
                reading.Text = $"{slider.Value:0}{unit}";
            }
            slider.ValueChanged += (_, _) => ShowValue();
            // The caption takes 70 pixels, the reading 42 and the track the rest.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*,42"), ColumnSpacing = 5 };
            row.Children.Add(caption);
            row.Children.Add(track);
            row.Children.Add(reading);
            Grid.SetColumn(track, 1);
            Grid.SetColumn(reading, 2);
            editor.Children.Add(row);
            return slider;
        }

        var hue = Drag("Hue", 360, "°", HueStrip());
        var saturation = Drag("Sat", 100, "%");
        var brightness = Drag("Bri", 100, "%");

        // Saturation and brightness are stored as 0–100 and divided into the 0–1 range ToRgb
        // takes, with opacity 1. For example, 200, 50 and 80 become ToRgb(200, 0.5, 0.8, 1). Every
        // value step of a drag fires this.
        void ColourPicked(object? sender, RangeBaseValueChangedEventArgs e)
            => editColour?.Invoke(HsvColor.ToRgb(hue.Value, saturation.Value / 100, brightness.Value / 100, 1));

        hue.ValueChanged += ColourPicked;
        saturation.ValueChanged += ColourPicked;
        brightness.ValueChanged += ColourPicked;

        // The ContentControl of the row currently hosting the editor, or null when none is open.
        ContentControl? activeSlot = null;
        var colourStatus = new TextBlock {
            IsVisible = false, Foreground = mutedBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Text = "This colour was made easier to read while keeping its hue."
        };
        editor.Children.Add(colourStatus);

        // Empties the old slot so the editor can be placed in another row, since an Avalonia
        // control can have only one parent.
        void CloseColourEditor()
        {
            editColour = null;
            if (activeSlot != null)
            {
                activeSlot.Content = null;
            }
            activeSlot = null;
            colourStatus.IsVisible = false;
        }

        // One refresher per colour row. UpdateColourRows runs all of them against the current
        // theme colours.
        var colourUpdates = new List<Action<ThemeColours>>();

        // get reads this row's colour and set returns a copy with it replaced. A fallback supplies
        // the starting colour when none is set and also allows Clear. isText is passed to
        // ReadableThemeColour.
        StackPanel ColourRow(string label, Func<ThemeColours, string?> get, Func<ThemeColours, string?, ThemeColours> set,
            Func<ThemeColours, string?>? fallback = null, bool isText = false)
        {
            var title = Caption(label, false);
            title.VerticalAlignment = VerticalAlignment.Center;
            var swatch = new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(3), BorderBrush = outlineBrush, BorderThickness = new Thickness(1)
            };
            var value = Caption(string.Empty, false);
            value.FontSize = 12;
            var change = Ghost(label, false);
            change.MinWidth = 108;
            change.BorderThickness = new Thickness(1);
            change.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6, Children = { swatch, value }
            };
            var editorSlot = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            void SetColour(string? colour)
            {
                // The base comes from the active theme, so the first edit on a preset copies the
                // preset's colours. Stop then Start restarts the one-second interval, so the write
                // happens one second after the last change.
                _uiSettings.CustomColours = set(ThemeColours.FromTheme(_activeTheme), colour);
                ApplyTheme();
                ApplyDialogColours();
                saveTimer.Stop();
                saveTimer.Start();
            }
            change.Click += (_, _) =>
            {
                // Clicking the row that is already open closes the editor instead of reopening it.
                var reopen = activeSlot == editorSlot;
                CloseColourEditor();
                if (reopen)
                {
                    UpdateColourRows();
                    return;
                }
                var current = ThemeColours.FromTheme(_activeTheme);
                // Starts from the row's own colour, then its fallback, then the card colour. These
                // slider values are set while editColour is still null, so they do not write.
                var start = Color.Parse(get(current) ?? fallback?.Invoke(current) ?? current.Card)
                    .ToHsv();
                hue.Value = start.H;
                saturation.Value = start.S * 100;
                brightness.Value = start.V * 100;
                activeSlot = editorSlot;
                activeSlot.Content = editor;
                UpdateColourRows();
                void PickerChanged(Color picked)
                {
                    var recommended = ReadableThemeColour(picked, isText);
                    // The note shows only when ReadableThemeColour returned a hex value different
                    // from the picked colour.
                    colourStatus.IsVisible = recommended != RgbHex(picked);
                    SetColour(recommended);
                }
                editColour = PickerChanged;
                // Posted at Background priority so it runs after layout has placed the editor. The
                // slot is checked again because another row may have opened by then.
                Dispatcher.UIThread.Post(() =>
                    {
                        if (activeSlot == editorSlot)
                        {
                            editor.BringIntoView();
                        }
                    }, DispatcherPriority.Background);
            };
            var clear = Ghost("Clear", false);
            AutomationProperties.SetName(clear, "Clear " + label.ToLowerInvariant());
            // Closes the editor only when it belongs to this row. SetColour restarts the timer,
            // and SaveNow stops it and writes at once.
            clear.Click += (_, _) =>
            {
                if (activeSlot == editorSlot)
                {
                    CloseColourEditor();
                }
                SetColour(null);
                SaveNow();
            };
            // Shows "Add colour" when the colour is unset. Clear appears only for rows with a
            // fallback and a set colour, and the accent border marks the row being edited.
            colourUpdates.Add(colours =>
            {
                var colour = get(colours);
                value.Text = colour ?? "Add colour";
                swatch.IsVisible = colour != null;
                swatch.Background = colour == null ? Brushes.Transparent : Brush(colour);
                clear.IsVisible = fallback != null && colour != null;
                var editing = activeSlot == editorSlot;
                change.BorderBrush = editing ? accentBrush : Brushes.Transparent;
                AutomationProperties.SetName(change, label + " " + value.Text);
            });
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6, Children = { change, clear }
            };
            header.Children.Add(title);
            header.Children.Add(actions);
            Grid.SetColumn(actions, 1);
            return new StackPanel { Children = { header, editorSlot } };
        }

        var appearance = new Border();
        var paletteName = new TextBlock();
        var presetRow = new UniformGrid { Columns = 2, Rows = 2 };
        // Each chip is painted in its preset's own card and text colours. Tag holds the preset
        // name, which ApplyDialogColours matches to mark the active chip.
        foreach (var preset in Themes)
        {
            var chip = new Button
            {
                Content = preset.Name, Tag = preset.Name, MinWidth = 0, FontSize = 12, Padding = new Thickness(9, 4),
                Foreground = new SolidColorBrush(Color.Parse(preset.Text)),
                Background = new SolidColorBrush(Color.Parse(preset.Card)), BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(2)
            };
            // Choosing a preset drops all custom colours and saves immediately, with no debounce.
            chip.Click += (_, _) =>
            {
                CloseColourEditor();
                _uiSettings.Theme = preset.Name;
                _uiSettings.CustomColours = null;
                ApplyTheme();
                ApplyDialogColours();
                SaveNow();
            };
            presetRow.Children.Add(chip);
        }

        // The accent border goes on the matching chip only when no custom colours are set, since a
        // customised palette is not that preset any more.
        void ApplyDialogColours()
        {
            dialog.Background = ThemeBackground;
            appearance.Background = ThemeCardBackground;
            textBrush.Color = Color.Parse(_activeTheme.Text);
            mutedBrush.Color = Color.Parse(_activeTheme.MutedText);
            accentBrush.Color = Color.Parse(_activeTheme.Accent);
            accentTextBrush.Color = Color.Parse(_activeTheme.AccentText);
            controlBrush.Color = Color.Parse(_activeTheme.ControlBackground);
            outlineBrush.Color = Color.Parse(_activeTheme.AccentBorder);
            ApplyAccountSettingsTheme(_activeTheme);
            var colourised = _uiSettings.CustomColours != null;
            paletteName.Text = colourised ? "Custom · " + _activeTheme.Name : _activeTheme.Name + " preset";
            foreach (var chip in presetRow.Children.OfType<Button>())
            {
                chip.BorderBrush = !colourised && Equals(chip.Tag, _activeTheme.Name) ? accentBrush : Brushes.Transparent;
            }
            UpdateColourRows();
        }

        void UpdateColourRows()
        {
            var colours = ThemeColours.FromTheme(_activeTheme);
            foreach (var update in colourUpdates)
            {
                update(colours);
            }
        }

        void DoneRequested(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => dialog.Close();

        // Sets colours, labels, the chip highlight and the colour rows before showing.
        // ShowDialog's task is not awaited, so this method returns while the window is still open.
        ApplyDialogColours();
        dialog.ShowDialog(this);
    }
}
