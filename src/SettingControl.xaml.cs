/*
 * Builds and drives a settings panel made of per-device grids of band text boxes, with a left and
 * a right box for each band. The boxes are seeded from the plugin, saved back through Plugin save
 * methods or a JSON file, and refreshed from hardware through Plugin sync methods that run on a
 * worker thread. Each device has its own busy flag and cooldown deadline. A sync or apply checks
 * both, pushes the deadline one second ahead, disables that device's buttons, awaits the Plugin
 * call via Task.Run, copies back the bands the call reports as updated, and re-enables everything
 * in finally. init must run on an instance made with the plugin-taking constructor: it loads the
 * Max01 JSON, builds the other grids, turns embedded bitmaps into WPF images and starts an update
 * check. The remaining handlers download dashboards or packs and open them, run the update
 * installer, and keep the general tab's scroll position.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;

namespace Syvatia.Plugin
{
    /// <summary>
    /// Logique d'interaction pour SettingControl.xaml
    /// </summary>
    public partial class SettingControl : UserControl
    {
        /// <summary>
        /// One span shared by every device. Each sync or apply sets that device's deadline to now
        /// plus this span, and the gates refuse while now is strictly earlier. Example: a sync at
        /// 10.0 s sets the deadline to 11.0 s. A click at 10.4 s is refused, and a click at 11.0 s
        /// passes because 11.0 &lt; 11.0 is false.
        /// </summary>
        private static readonly TimeSpan WheelCommunicationCooldown = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Starting at DateTime.MinValue lets the first sync pass the cooldown test. Unlike the
        /// other devices, the Wheel280Fr path refuses silently instead of writing "Please wait...".
        /// </summary>
        private DateTime _wheel280FrCooldownUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Cooldown deadlines for the other devices, each read and written only by that device's
        /// sync or apply gate. They are compared against DateTime.UtcNow, so local clock changes
        /// don't move them.
        /// </summary>
        private DateTime gt300CommunicationCooldownUntilUtc = DateTime.MinValue;
        private DateTime apex310CommunicationCooldownUntilUtc = DateTime.MinValue;
        private DateTime gp290v2CommunicationCooldownUntilUtc = DateTime.MinValue;
        private DateTime max01V2CommunicationCooldownUntilUtc = DateTime.MinValue;
        private DateTime max01CommunicationCooldownUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Set and cleared only by SetWheel280FrOperationBusy. Both Wheel280FrSync and
        /// Wheel280FrSave check it, so a save can't start while a sync is awaited.
        /// </summary>
        private bool _wheel280FrOperationBusy;
        /// <summary>
        /// Update found by the last completed check, or null when there is none. The click handler
        /// installs this cached value and re-checks only when it is null.
        /// </summary>
        private PluginUpdateInfo availableUpdate;
        /// <summary>
        /// Re-entry guard for UpdateLabel_MouseLeftButtonUp, which awaits a check, dialogs and a
        /// download before finishing.
        /// </summary>
        private bool updateBusy;
        /// <summary>
        /// Per-device busy flags, each written only by that device's SetXOperationBusy method. The
        /// device's sync gate reads it to refuse a new communication while one is still awaited.
        /// </summary>
        private bool gt300OperationBusy;
        private bool apex310OperationBusy;
        private bool gp290v2OperationBusy;
        private bool max01V2OperationBusy;
        private bool max01OperationBusy;

        /// <summary>
        /// Builds a 3-column, 7-row grid. Row 0 holds the headers, and rows 1 to 6 each hold a band
        /// label in column 0 and the left and right boxes in columns 1 and 2. GetWheel280FrTextBox
        /// later finds boxes by Grid row and column alone, so this placement is the only link
        /// between a band number and its boxes.
        /// </summary>
        private void InitializeWheel280FrGrid()
        {
            // Clearing Children as well as the definitions lets the grid be rebuilt without
            // keeping the previous boxes and labels.
            wheel280Fr_grid.Children.Clear();
            wheel280Fr_grid.RowDefinitions.Clear();
            wheel280Fr_grid.ColumnDefinitions.Clear();
            // Column 0 is 100 wide for the band labels, and columns 1 and 2 are 120 each, so the
            // 100-wide boxes get a margin.
            foreach (var width in new[] { 100, 120, 120 })
            {
                wheel280Fr_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }

            // Loop bounds 0 to 6 inclusive give seven rows: the header row plus bands 1 to 6.
            for (var row = 0; row <= 6; row++)
            {
                wheel280Fr_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Column 0's header is smaller and left-aligned, while the Left and Right headers are
            // larger and centred over their boxes.
            var headers = new[] { "Band Index", "Left", "Right" };
            for (var column = 0; column < headers.Length; column++)
            {
                var header = new TextBlock
                {
                    Text = headers[column],
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = column == 0 ? 12 : 16,
                    HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center
                };
                Grid.SetColumn(header, column);
                wheel280Fr_grid.Children.Add(header);
            }

            // The plugin returns a flat array with two entries per band: band b's left text is at
            // (b-1)*2 and its right text at (b-1)*2+1. For six bands that is indices 0 to 11, so
            // band 4 reads indices 6 and 7.
            var texts = Plugin.GetWheel280FrPopupTexts();
            for (var row = 1; row <= 6; row++)
            {
                var label = new TextBlock
                {
                    Text = "Band " + row,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(label, row);
                wheel280Fr_grid.Children.Add(label);

                for (var column = 1; column <= 2; column++)
                {
                    // Same rules as the 300 GT boxes: at most 4 characters, forced to uppercase,
                    // and seeded through the four-character normalizer.
                    var textBox = new TextBox
                    {
                        Text = SyvatiaPlugin.NormalizeFourCharPopupText(texts[(row - 1) * 2 + column - 1]),
                        Width = 100,
                        Height = 30,
                        MaxLength = 4,
                        Margin = new Thickness(10, 5, 10, 5),
                        TextAlignment = TextAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        CharacterCasing = CharacterCasing.Upper
                    };
                    // The shared input filter rejects keystrokes that are not ASCII letters or
                    // digits, or that would exceed MaxLength.
                    textBox.PreviewTextInput += BandTextBox_PreviewTextInput;
                    // Pasting does not raise PreviewTextInput, so a separate pasting handler
                    // applies the same character and length limits.
                    DataObject.AddPastingHandler(textBox, BandTextBox_Pasting);
                    Grid.SetRow(textBox, row);
                    Grid.SetColumn(textBox, column);
                    wheel280Fr_grid.Children.Add(textBox);
                }
            }
        }

        /// <summary>
        /// Pulls band texts from the device. Both Wheel280FrStatus and CsdNanoGeneralStatus must be
        /// exactly "CONNECTED". Otherwise only the status text changes, and no cooldown or busy
        /// state starts.
        /// </summary>
        private async void Wheel280FrSync(object sender, RoutedEventArgs e)
        {
            // When busy or inside the cooldown, the handler returns without changing the status
            // text.
            if (_wheel280FrOperationBusy || DateTime.UtcNow < _wheel280FrCooldownUntilUtc) return;
            if (Plugin.Wheel280FrStatus != "CONNECTED" || Plugin.CsdNanoGeneralStatus != "CONNECTED")
            {
                wheel280Fr_operation_status.Text = "Connect 280 FR and CSD Nano first";
                return;
            }
            // The cooldown starts before the call, so it still holds when the sync throws.
            _wheel280FrCooldownUntilUtc = DateTime.UtcNow + WheelCommunicationCooldown;
            SetWheel280FrOperationBusy(true, "Syncing...");
            try
            {
                // The lambda below assigns these captured locals through its out parameters. They
                // are read only after the await, once the worker has finished.
                string[] texts = null;
                bool[] syncedBands = null;
                // Device I/O runs on a thread-pool thread. The await resumes on the UI thread,
                // which is why the grid update and status write below can touch controls directly.
                var result = await Task.Run(() => Plugin.SyncWheel280FrPopupTexts(out texts, out syncedBands));
                // Only bands flagged true in syncedBands are overwritten. A null array from either
                // out parameter leaves the grid unchanged.
                UpdateWheel280FrGridTexts(texts, syncedBands);
                // A false result still leaves the successfully synced bands applied. It only
                // changes the message.
                wheel280Fr_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                wheel280Fr_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 280 FR sync failed: " + ex.Message);
            }
            finally
            {
                // Passing the current status text keeps the message written in try or catch while
                // the controls are re-enabled.
                SetWheel280FrOperationBusy(false, wheel280Fr_operation_status.Text);
            }
        }

        /// <summary>
        /// Saves through the plugin synchronously on the UI thread. Only the busy flag is checked;
        /// connection status and cooldown don't apply to saving.
        /// </summary>
        private void Wheel280FrSave(object sender, RoutedEventArgs e)
        {
            if (_wheel280FrOperationBusy) return;
            // Same flat layout as the plugin's array, with twelve slots for six bands. Row 2
            // column 1 goes to index 2, and row 2 column 2 goes to index 3.
            var texts = new string[12];
            for (var row = 1; row <= 6; row++) {
                texts[(row - 1) * 2] = GetWheel280FrTextBox(row, 1).Text;
                texts[(row - 1) * 2 + 1] = GetWheel280FrTextBox(row, 2).Text;
            }
            SetWheel280FrOperationBusy(true, "Saving...");
            try
            {
                var result = Plugin.SaveWheel280FrPopupTexts(texts);
                // After a successful save, all six bands are reloaded from the plugin's stored
                // texts. The grid then shows what the plugin now returns rather than what was
                // typed.
                if (result) UpdateWheel280FrGridTexts(Plugin.GetWheel280FrPopupTexts(), Enumerable.Repeat(true, 6).ToArray());
                wheel280Fr_operation_status.Text = result ? "Save complete" : "Save failed";
            }
            catch (Exception ex)
            {
                wheel280Fr_operation_status.Text = "Save failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 280 FR save failed: " + ex.Message);
            }
            finally
            {
                SetWheel280FrOperationBusy(false, wheel280Fr_operation_status.Text);
            }
        }

        /// <summary>
        /// Overwrites both boxes of each band whose flag is true, and a null text becomes an empty
        /// box. Expects at least 6 flags and 12 texts in the flat layout, plus the boxes created by
        /// InitializeWheel280FrGrid.
        /// </summary>
        private void UpdateWheel280FrGridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null) return;
            for (var band = 1; band <= 6; band++) {
                if (!updatedBands[band - 1]) continue;
                GetWheel280FrTextBox(band, 1).Text = texts[(band - 1) * 2] ?? "";
                GetWheel280FrTextBox(band, 2).Text = texts[(band - 1) * 2 + 1] ?? "";
            }
        }

        private TextBox GetWheel280FrTextBox(int row, int column)
        {
            // Linear search over the grid's children by the attached Row and Column values. It
            // returns the first match, or null when no box sits at that cell.
            return wheel280Fr_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Besides the buttons, the whole grid is disabled, so the boxes can't be edited while a
        /// sync or save is in progress.
        /// </summary>
        private void SetWheel280FrOperationBusy(bool busy, string status)
        {
            _wheel280FrOperationBusy = busy;
            wheel280Fr_sync_button.IsEnabled = !busy;
            wheel280Fr_save_button.IsEnabled = !busy;
            wheel280Fr_grid.IsEnabled = !busy;
            wheel280Fr_operation_status.Text = status;
        }
        /// <summary>
        /// Set only by the plugin-taking constructor. The grid builders and device handlers
        /// dereference it.
        /// </summary>
        public SyvatiaPlugin Plugin { get; }

        /// <summary>
        /// Loads the XAML only. Plugin stays null, so init, which reads Plugin, cannot complete on
        /// an instance built this way.
        /// </summary>
        public SettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor for InitializeComponent, then makes the plugin
        /// the XAML binding source through DataContext.
        /// </summary>
        public SettingControl(SyvatiaPlugin plugin) : this()
        {
            Plugin = plugin;
            DataContext = Plugin;
        }

        /// <summary>
        /// Converts a System.Drawing bitmap into a WPF image by encoding it as PNG into memory and
        /// decoding that stream back.
        /// </summary>
        private BitmapImage ConvertBitmapToImageSource(Bitmap bitmap)
        {
            using (var memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Png);
                // Save leaves the stream positioned at its end. Rewinding is needed, or the
                // decoder would start reading at the end.
                memoryStream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = memoryStream;
                // OnLoad makes EndInit read the whole stream immediately, so the image stays
                // usable after the using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                return image;
            }
        }
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        /// <summary>
        /// Same layout as the Wheel280Fr grid but with 13 rows for the header and 12 bands, filled
        /// through the AddGt300Header and AddGt300TextBox helpers. Only the row and column
        /// definitions are cleared here, not Children.
        /// </summary>
        private void InitializeGt300Grid()
        {
            gt300_grid.RowDefinitions.Clear();
            gt300_grid.ColumnDefinitions.Clear();

            gt300_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            gt300_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            gt300_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            // Bounds 0 to 12 inclusive give 13 rows, so row 0 is the header and rows 1 to 12 are
            // bands.
            for (int i = 0; i <= 12; i++)
            {
                gt300_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            AddGt300Header("Band Index", 0);
            AddGt300Header("Left", 1);
            AddGt300Header("Right", 2);

            // Expects 24 entries, two per band, so band 12 reads indices 22 and 23.
            var texts = Plugin.GetGt300PopupTexts();

            for (int i = 1; i <= 12; i++)
            {
                TextBlock bandLabel = new TextBlock
                {
                    Text = "Band " + i,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(bandLabel, i);
                gt300_grid.Children.Add(bandLabel);

                // The left box goes to column 1 and the right box to column 2. GetGt300TextBox
                // relies on exactly these cells.
                AddGt300TextBox(i, 1, texts[(i - 1) * 2]);
                AddGt300TextBox(i, 2, texts[(i - 1) * 2 + 1]);
            }
        }

        /// <summary>
        /// Adds a header to row 0, the default row, since only the column is set. Column 0's text
        /// is smaller and left-aligned, and the Left and Right headers are centred over their box
        /// columns.
        /// </summary>
        private void AddGt300Header(string text, int column)
        {
            TextBlock header = new TextBlock
            {
                Text = text,
                Margin = new Thickness(10, 5, 10, 5),
                FontSize = column == 0 ? 12 : 16,
                HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center
            };
            Grid.SetColumn(header, column);
            gt300_grid.Children.Add(header);
        }

        /// <summary>
        /// Adds one band box limited to 4 uppercase letters or digits. Its initial text passes
        /// through the four-character normalizer.
        /// </summary>
        private void AddGt300TextBox(int row, int column, string text)
        {
            TextBox textBox = new TextBox
            {
                Text = SyvatiaPlugin.NormalizeFourCharPopupText(text),
                Width = 100,
                Height = 30,
                MaxLength = 4,
                Margin = new Thickness(10, 5, 10, 5),
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CharacterCasing = CharacterCasing.Upper
            };
            // Both input filters read the MaxLength of 4 set above, which limits typed and pasted
            // text alike.
            textBox.PreviewTextInput += BandTextBox_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, BandTextBox_Pasting);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            gt300_grid.Children.Add(textBox);
        }

        /// <summary>
        /// Blocks a keystroke by setting Handled. A keystroke is blocked if its text is not made
        /// only of ASCII letters and digits, or if the text after replacing the selection would
        /// exceed MaxLength. Example: in "ABCD" with "CD" selected, typing "E" gives 4 - 2 + 1 = 3,
        /// which is within 4, so it is accepted. With nothing selected, 4 - 0 + 1 = 5, so it is
        /// blocked.
        /// </summary>
        private void BandTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            // A sender that is not a TextBox has every input blocked.
            if (textBox == null)
            {
                e.Handled = true;
                return;
            }

            var futureLength = (textBox.Text.Length - textBox.SelectionLength) + e.Text.Length;
            // In WPF a MaxLength of 0 means no limit, and the MaxLength > 0 test skips the length
            // check then, as for the Gp290V2 and Max01V2 boxes. Because the pattern uses +, an
            // empty input string is also blocked.
            e.Handled = (textBox.MaxLength > 0 && futureLength > textBox.MaxLength) ||
                !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[A-Za-z0-9]+$");
        }

        /// <summary>
        /// Filters pastes by cancelling the whole paste command. Pasted text is never trimmed to
        /// fit.
        /// </summary>
        private void BandTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var textBox = sender as TextBox;
            // Data with no Unicode text form, such as a copied image, is refused.
            if (textBox == null || !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            // If the text data comes back as something other than a string, it is treated as
            // empty.
            var text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
            // Same arithmetic as for typing: pasting "XYZ" over one selected character in "AB"
            // gives 2 - 1 + 3 = 4, which MaxLength 4 allows.
            var futureLength = (textBox.Text.Length - textBox.SelectionLength) + text.Length;
            if ((textBox.MaxLength > 0 && futureLength > textBox.MaxLength) ||
                !System.Text.RegularExpressions.Regex.IsMatch(text, "^[A-Za-z0-9]*$"))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Builds the 310 APEX grid with the same layout and rules as the 300 GT grid. That
        /// includes the four-character normalizer and the 4-character limit.
        /// </summary>
        private void InitializeApex310Grid()
        {
            // As in the Gt300 builder, only the row and column definitions are cleared before
            // rebuilding.
            apex310_grid.RowDefinitions.Clear();
            apex310_grid.ColumnDefinitions.Clear();

            apex310_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            apex310_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            apex310_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            for (int i = 0; i <= 12; i++)
            {
                apex310_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            AddApex310Header("Band Index", 0);
            AddApex310Header("Left", 1);
            AddApex310Header("Right", 2);

            // Expects 24 entries in the flat two-per-band layout; band b uses indices (b-1)*2 and
            // (b-1)*2+1.
            var texts = Plugin.GetApex310PopupTexts();

            for (int i = 1; i <= 12; i++)
            {
                TextBlock bandLabel = new TextBlock
                {
                    Text = "Band " + i,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(bandLabel, i);
                apex310_grid.Children.Add(bandLabel);

                AddApex310TextBox(i, 1, texts[(i - 1) * 2]);
                AddApex310TextBox(i, 2, texts[(i - 1) * 2 + 1]);
            }
        }

        /// <summary>
        /// Places a header in row 0 of apex310_grid, with the same sizing and alignment rules as
        /// AddGt300Header.
        /// </summary>
        private void AddApex310Header(string text, int column)
        {
            TextBlock header = new TextBlock
            {
                Text = text,
                Margin = new Thickness(10, 5, 10, 5),
                FontSize = column == 0 ? 12 : 16,
                HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center
            };
            Grid.SetColumn(header, column);
            apex310_grid.Children.Add(header);
        }

        /// <summary>
        /// Differs from AddGt300TextBox only in the target grid. GetApex310TextBox searches
        /// apex310_grid for the boxes placed here.
        /// </summary>
        private void AddApex310TextBox(int row, int column, string text)
        {
            TextBox textBox = new TextBox
            {
                Text = SyvatiaPlugin.NormalizeFourCharPopupText(text),
                Width = 100,
                Height = 30,
                MaxLength = 4,
                Margin = new Thickness(10, 5, 10, 5),
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CharacterCasing = CharacterCasing.Upper
            };
            textBox.PreviewTextInput += BandTextBox_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, BandTextBox_Pasting);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            apex310_grid.Children.Add(textBox);
        }

        /// <summary>
        /// Same 13-row, three-column layout as the other 12-band grids, filled from
        /// GetGp290V2PopupTexts. The boxes use a different normalizer and no length limit.
        /// </summary>
        private void InitializeGp290V2Grid()
        {
            gp290v2_grid.RowDefinitions.Clear();
            gp290v2_grid.ColumnDefinitions.Clear();

            gp290v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            gp290v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            gp290v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            for (int i = 0; i <= 12; i++)
            {
                gp290v2_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            AddGp290V2Header("Band Index", 0);
            AddGp290V2Header("Left", 1);
            AddGp290V2Header("Right", 2);

            // Expects 24 entries, two per band; band 7 reads indices 12 and 13.
            var texts = Plugin.GetGp290V2PopupTexts();

            for (int i = 1; i <= 12; i++)
            {
                TextBlock bandLabel = new TextBlock
                {
                    Text = "Band " + i,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(bandLabel, i);
                gp290v2_grid.Children.Add(bandLabel);

                AddGp290V2TextBox(i, 1, texts[(i - 1) * 2]);
                AddGp290V2TextBox(i, 2, texts[(i - 1) * 2 + 1]);
            }
        }

        private void AddGp290V2Header(string text, int column)
        {
            TextBlock header = new TextBlock
            {
                Text = text,
                Margin = new Thickness(10, 5, 10, 5),
                FontSize = column == 0 ? 12 : 16,
                HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center
            };
            Grid.SetColumn(header, column);
            gp290v2_grid.Children.Add(header);
        }

        /// <summary>
        /// No MaxLength is set, so it stays 0. The shared filters then check characters only, and
        /// letters and digits of any length are accepted.
        /// </summary>
        private void AddGp290V2TextBox(int row, int column, string text)
        {
            TextBox textBox = new TextBox
            {
                Text = SyvatiaPlugin.NormalizeRotaryPopupText(text),
                Width = 100,
                Height = 30,
                Margin = new Thickness(10, 5, 10, 5),
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CharacterCasing = CharacterCasing.Upper
            };
            textBox.PreviewTextInput += BandTextBox_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, BandTextBox_Pasting);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            gp290v2_grid.Children.Add(textBox);
        }

        /// <summary>
        /// Builds max01v2_grid with the same structure as the Gp290V2 grid, from
        /// GetMax01V2PopupTexts.
        /// </summary>
        private void InitializeMax01V2Grid()
        {
            max01v2_grid.RowDefinitions.Clear();
            max01v2_grid.ColumnDefinitions.Clear();

            max01v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            max01v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            max01v2_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

            for (int i = 0; i <= 12; i++)
            {
                max01v2_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            AddMax01V2Header("Band Index", 0);
            AddMax01V2Header("Left", 1);
            AddMax01V2Header("Right", 2);

            // Expects 24 entries in the flat two-per-band layout used by every 12-band grid here.
            var texts = Plugin.GetMax01V2PopupTexts();

            for (int i = 1; i <= 12; i++)
            {
                TextBlock bandLabel = new TextBlock
                {
                    Text = "Band " + i,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetRow(bandLabel, i);
                max01v2_grid.Children.Add(bandLabel);

                AddMax01V2TextBox(i, 1, texts[(i - 1) * 2]);
                AddMax01V2TextBox(i, 2, texts[(i - 1) * 2 + 1]);
            }
        }

        private void AddMax01V2Header(string text, int column)
        {
            TextBlock header = new TextBlock
            {
                Text = text,
                Margin = new Thickness(10, 5, 10, 5),
                FontSize = column == 0 ? 12 : 16,
                HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center
            };
            Grid.SetColumn(header, column);
            max01v2_grid.Children.Add(header);
        }

        /// <summary>
        /// Like AddGp290V2TextBox: rotary normalizer, uppercase casing, and no MaxLength, so only
        /// the character filter limits input.
        /// </summary>
        private void AddMax01V2TextBox(int row, int column, string text)
        {
            TextBox textBox = new TextBox
            {
                Text = SyvatiaPlugin.NormalizeRotaryPopupText(text),
                Width = 100,
                Height = 30,
                Margin = new Thickness(10, 5, 10, 5),
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CharacterCasing = CharacterCasing.Upper
            };
            textBox.PreviewTextInput += BandTextBox_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, BandTextBox_Pasting);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, column);
            max01v2_grid.Children.Add(textBox);
        }

        /// <summary>
        /// Pulls Max01 texts through the plugin without checking connection status first. When busy
        /// or inside the cooldown it writes "Please wait..." and returns.
        /// </summary>
        private async void MAX01_sync(object sender, RoutedEventArgs e)
        {
            if (max01OperationBusy)
            {
                max01_operation_status.Text = "Please wait...";
                return;
            }

            var now = DateTime.UtcNow;
            if (now < max01CommunicationCooldownUntilUtc)
            {
                max01_operation_status.Text = "Please wait...";
                return;
            }

            // The deadline is built from the same now that passed the check. A burst of clicks
            // therefore starts exactly one sync per second at most.
            max01CommunicationCooldownUntilUtc = now + WheelCommunicationCooldown;
            SetMax01OperationBusy(true, "Syncing...");
            try
            {
                string[] texts = null;
                bool[] syncedBands = null;
                // The out parameters land in the captured locals, which are read after the await
                // on the UI thread.
                var result = await Task.Run(() => Plugin.SyncMax01PopupTexts(out texts, out syncedBands));
                // Only the bands flagged by the sync are written into max01_grid, and the other
                // bands keep their current text.
                UpdateMax01GridTexts(texts, syncedBands);
                max01_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                max01_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin MAX01 sync failed: " + ex.Message);
            }
            finally
            {
                SetMax01OperationBusy(false, max01_operation_status.Text);
            }
        }

        /// <summary>
        /// For each band flagged true, writes both texts, turning null into an empty string. A box
        /// missing from max01_grid is skipped rather than failing. Expects at least 12 flags and 24
        /// texts.
        /// </summary>
        private void UpdateMax01GridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null)
            {
                return;
            }

            for (var band = 1; band <= 12; band++)
            {
                if (!updatedBands[band - 1])
                {
                    continue;
                }

                var leftTextBox = GetMax01TextBox(band, 1);
                var rightTextBox = GetMax01TextBox(band, 2);
                if (leftTextBox != null)
                {
                    leftTextBox.Text = texts[(band - 1) * 2] ?? "";
                }

                if (rightTextBox != null)
                {
                    rightTextBox.Text = texts[(band - 1) * 2 + 1] ?? "";
                }
            }
        }

        /// <summary>
        /// Finds a box in max01_grid by attached row and column, returning null if that cell holds
        /// no TextBox.
        /// </summary>
        private TextBox GetMax01TextBox(int row, int column)
        {
            return max01_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Disables only the two buttons; the boxes stay editable. A sync that completes later
        /// overwrites any flagged band, including text typed meanwhile.
        /// </summary>
        private void SetMax01OperationBusy(bool busy, string status)
        {
            max01OperationBusy = busy;
            max01_sync_button.IsEnabled = !busy;
            max01_save_button.IsEnabled = !busy;
            max01_operation_status.Text = status;
        }

        /// <summary>
        /// Writes the Max01 grid straight to the JSON file at Max01ConfigPath, bypassing the
        /// plugin. Keys are "band" + row + " l" or " r", and MAX01_load reads the same keys. It
        /// runs synchronously on the UI thread.
        /// </summary>
        private void MAX01_save(object sender, RoutedEventArgs e)
        {
            SetMax01OperationBusy(true, "Saving...");
            JObject jsonData = new JObject();
            // Rows 1 to 12. A missing box writes an empty string, so all 24 keys are present in
            // every file written.
            for (int row = 1; row < 13; ++row)
            {
                var textBox = max01_grid.Children.OfType<TextBox>().FirstOrDefault(x => Grid.GetRow(x) == row && Grid.GetColumn(x) == 1);
                // Concatenation gives keys such as "band5 l" for band 5's left box and "band12 r"
                // for band 12's right box.
                jsonData["band" + row + " l"] = textBox != null ? textBox.Text : "";
                textBox = max01_grid.Children.OfType<TextBox>().FirstOrDefault(x => Grid.GetRow(x) == row && Grid.GetColumn(x) == 2);
                jsonData["band" + row + " r"] = textBox != null ? textBox.Text : "";
            }
            try
            {
                // WriteAllText creates or replaces the whole file with the indented JSON from
                // JObject.ToString.
                File.WriteAllText(SyvatiaPlugin.Max01ConfigPath, jsonData.ToString());
                // The logged path prefixes the current directory, against which File.WriteAllText
                // resolves a relative path.
                SimHub.Logging.Current.Info("Syvatia Plugin Max01 Settings file saved to : " + Environment.CurrentDirectory + "\\" + SyvatiaPlugin.Max01ConfigPath);
                max01_operation_status.Text = "Save complete";
            }
            catch
            {
                SimHub.Logging.Current.Error("Syvatia Plugin Max01 Settings file - Cannot create or write settings file: " + Environment.CurrentDirectory + "\\" + SyvatiaPlugin.Max01ConfigPath);
                max01_operation_status.Text = "Save failed";
            }
            finally
            {
                SetMax01OperationBusy(false, max01_operation_status.Text);
            }
        }

        /// <summary>
        /// Same flow as MAX01_sync, but through SyncMax01V2PopupTexts and max01v2_grid, with its
        /// own busy flag and cooldown.
        /// </summary>
        private async void Max01V2_sync(object sender, RoutedEventArgs e)
        {
            if (max01V2OperationBusy)
            {
                max01v2_operation_status.Text = "Please wait...";
                return;
            }

            var now = DateTime.UtcNow;
            if (now < max01V2CommunicationCooldownUntilUtc)
            {
                max01v2_operation_status.Text = "Please wait...";
                return;
            }

            // Starts this device's cooldown before the call, so a failing sync still blocks
            // retries for one second.
            max01V2CommunicationCooldownUntilUtc = now + WheelCommunicationCooldown;
            SetMax01V2OperationBusy(true, "Syncing...");
            try
            {
                string[] texts = null;
                bool[] syncedBands = null;
                // Device work runs off the UI thread, and the captured out locals are read after
                // the await.
                var result = await Task.Run(() => Plugin.SyncMax01V2PopupTexts(out texts, out syncedBands));
                UpdateMax01V2GridTexts(texts, syncedBands);
                max01v2_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                max01v2_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin MAX 01R sync failed: " + ex.Message);
            }
            finally
            {
                SetMax01V2OperationBusy(false, max01v2_operation_status.Text);
            }
        }

        /// <summary>
        /// Reads the grid before marking busy, saves through the plugin, and on success reloads all
        /// twelve bands from GetMax01V2PopupTexts. No cooldown applies to saving.
        /// </summary>
        private void Max01V2_save(object sender, RoutedEventArgs e)
        {
            var texts = GetMax01V2GridTexts();
            SetMax01V2OperationBusy(true, "Saving...");
            try
            {
                if (Plugin.SaveMax01V2PopupTexts(texts))
                {
                    // Marking all twelve bands as updated replaces every box with the plugin's
                    // stored text after the save.
                    UpdateMax01V2GridTexts(Plugin.GetMax01V2PopupTexts(), Enumerable.Repeat(true, 12).ToArray());
                    max01v2_operation_status.Text = "Save complete";
                }
                else
                {
                    max01v2_operation_status.Text = "Save failed";
                }
            }
            catch (Exception ex)
            {
                max01v2_operation_status.Text = "Save failed";
                SimHub.Logging.Current.Error("Syvatia Plugin MAX 01R save failed: " + ex.Message);
            }
            finally
            {
                SetMax01V2OperationBusy(false, max01v2_operation_status.Text);
            }
        }

        /// <summary>
        /// Collects the 24 texts on the UI thread in the flat layout. A missing box contributes an
        /// empty string, never null.
        /// </summary>
        private string[] GetMax01V2GridTexts()
        {
            var texts = new string[24];
            for (var band = 1; band <= 12; band++)
            {
                texts[(band - 1) * 2] = GetMax01V2TextBox(band, 1)?.Text ?? "";
                texts[(band - 1) * 2 + 1] = GetMax01V2TextBox(band, 2)?.Text ?? "";
            }
            return texts;
        }

        /// <summary>
        /// Same band-flag rules as UpdateMax01GridTexts, applied to max01v2_grid.
        /// </summary>
        private void UpdateMax01V2GridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null)
            {
                return;
            }

            for (var band = 1; band <= 12; band++)
            {
                if (!updatedBands[band - 1])
                {
                    continue;
                }

                var leftTextBox = GetMax01V2TextBox(band, 1);
                var rightTextBox = GetMax01V2TextBox(band, 2);
                if (leftTextBox != null)
                {
                    leftTextBox.Text = texts[(band - 1) * 2] ?? "";
                }

                if (rightTextBox != null)
                {
                    rightTextBox.Text = texts[(band - 1) * 2 + 1] ?? "";
                }
            }
        }

        /// <summary>
        /// Looks up by attached row and column in max01v2_grid, returning null when no box matches.
        /// </summary>
        private TextBox GetMax01V2TextBox(int row, int column)
        {
            return max01v2_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Disables only the sync and save buttons, and leaves the grid editable.
        /// </summary>
        private void SetMax01V2OperationBusy(bool busy, string status)
        {
            max01V2OperationBusy = busy;
            max01v2_sync_button.IsEnabled = !busy;
            max01v2_save_button.IsEnabled = !busy;
            max01v2_operation_status.Text = status;
        }

        /// <summary>
        /// Sends the current Gt300 texts to the device. Apply shares the gate and cooldown with
        /// GT300_sync, so an apply followed by a sync within one second is refused.
        /// </summary>
        private async void GT300_apply(object sender, RoutedEventArgs e)
        {
            if (!TryBeginGt300CommunicationOperation()) return;
            // Texts are read here on the UI thread because the worker lambda cannot touch WPF
            // controls.
            var texts = GetGt300GridTexts();
            SetGt300OperationBusy(true, "Applying...");

            try
            {
                bool[] appliedBands = null;
                // appliedBands is filled through the lambda's out parameter. Only the boolean
                // result sets the status.
                var result = await Task.Run(() => Plugin.ApplyGt300PopupTexts(texts, out appliedBands));
                gt300_operation_status.Text = result ? "Apply complete" : "Apply completed with errors";
            }
            catch (Exception ex)
            {
                gt300_operation_status.Text = "Apply failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 300GT apply failed: " + ex.Message);
            }
            finally
            {
                SetGt300OperationBusy(false, gt300_operation_status.Text);
            }
        }

        /// <summary>
        /// Pulls Gt300 texts from the device through the shared gate. Only bands the plugin flags
        /// in syncedBands are written back into gt300_grid.
        /// </summary>
        private async void GT300_sync(object sender, RoutedEventArgs e)
        {
            if (!TryBeginGt300CommunicationOperation()) return;
            SetGt300OperationBusy(true, "Syncing...");

            try
            {
                string[] texts = null;
                bool[] syncedBands = null;
                // Runs on a thread-pool thread, and the captured out locals are read after the
                // await resumes on the UI thread.
                var result = await Task.Run(() => Plugin.SyncGt300PopupTexts(out texts, out syncedBands));
                UpdateGt300GridTexts(texts, syncedBands);
                gt300_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                gt300_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 300GT sync failed: " + ex.Message);
            }
            finally
            {
                SetGt300OperationBusy(false, gt300_operation_status.Text);
            }
        }

        /// <summary>
        /// Gate for Gt300 communication. If busy or before the deadline, it writes "Please wait..."
        /// and returns false. Otherwise it pushes the deadline one second ahead and returns true.
        /// Callers must still set busy themselves.
        /// </summary>
        private bool TryBeginGt300CommunicationOperation()
        {
            if (gt300OperationBusy)
            {
                gt300_operation_status.Text = "Please wait...";
                return false;
            }

            var now = DateTime.UtcNow;
            if (now < gt300CommunicationCooldownUntilUtc)
            {
                gt300_operation_status.Text = "Please wait...";
                return false;
            }

            gt300CommunicationCooldownUntilUtc = now + WheelCommunicationCooldown;
            return true;
        }

        /// <summary>
        /// Saves the Gt300 grid through the plugin synchronously. It passes no gate, only toggling
        /// busy around the call.
        /// </summary>
        private void GT300_save(object sender, RoutedEventArgs e)
        {
            var texts = GetGt300GridTexts();
            SetGt300OperationBusy(true, "Saving...");
            try
            {
                if (Plugin.SaveGt300PopupTexts(texts))
                {
                    // Reloading all twelve bands shows the texts as the plugin now returns them.
                    UpdateGt300GridTexts(Plugin.GetGt300PopupTexts(), Enumerable.Repeat(true, 12).ToArray());
                    gt300_operation_status.Text = "Save complete";
                }
                else
                {
                    gt300_operation_status.Text = "Save failed";
                }
            }
            catch (Exception ex)
            {
                gt300_operation_status.Text = "Save failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 300GT save failed: " + ex.Message);
            }
            finally
            {
                SetGt300OperationBusy(false, gt300_operation_status.Text);
            }
        }

        /// <summary>
        /// Same sync flow as GT300_sync, for apex310_grid, through its own gate and busy flag.
        /// </summary>
        private async void Apex310_sync(object sender, RoutedEventArgs e)
        {
            if (!TryBeginApex310CommunicationOperation()) return;
            SetApex310OperationBusy(true, "Syncing...");

            try
            {
                string[] texts = null;
                bool[] syncedBands = null;
                // The captured out locals are filled on the worker thread and read after the
                // await.
                var result = await Task.Run(() => Plugin.SyncApex310PopupTexts(out texts, out syncedBands));
                UpdateApex310GridTexts(texts, syncedBands);
                apex310_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                apex310_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 310 APEX sync failed: " + ex.Message);
            }
            finally
            {
                SetApex310OperationBusy(false, apex310_operation_status.Text);
            }
        }

        /// <summary>
        /// Apex310 gate: "Please wait..." and false when busy or cooling down. Otherwise it starts
        /// the one-second cooldown and returns true.
        /// </summary>
        private bool TryBeginApex310CommunicationOperation()
        {
            if (apex310OperationBusy)
            {
                apex310_operation_status.Text = "Please wait...";
                return false;
            }

            var now = DateTime.UtcNow;
            if (now < apex310CommunicationCooldownUntilUtc)
            {
                apex310_operation_status.Text = "Please wait...";
                return false;
            }

            apex310CommunicationCooldownUntilUtc = now + WheelCommunicationCooldown;
            return true;
        }

        /// <summary>
        /// Collects the Apex310 texts, saves them through the plugin, and on success reloads every
        /// band from GetApex310PopupTexts.
        /// </summary>
        private void Apex310_save(object sender, RoutedEventArgs e)
        {
            var texts = GetApex310GridTexts();
            SetApex310OperationBusy(true, "Saving...");
            try
            {
                if (Plugin.SaveApex310PopupTexts(texts))
                {
                    UpdateApex310GridTexts(Plugin.GetApex310PopupTexts(), Enumerable.Repeat(true, 12).ToArray());
                    apex310_operation_status.Text = "Save complete";
                }
                else
                {
                    apex310_operation_status.Text = "Save failed";
                }
            }
            catch (Exception ex)
            {
                apex310_operation_status.Text = "Save failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 310 APEX save failed: " + ex.Message);
            }
            finally
            {
                SetApex310OperationBusy(false, apex310_operation_status.Text);
            }
        }

        /// <summary>
        /// Reads both boxes for bands 1 to 12 into 24 slots; band 3 fills indices 4 and 5. A
        /// missing box gives an empty string.
        /// </summary>
        private string[] GetApex310GridTexts()
        {
            var texts = new string[24];
            for (var band = 1; band <= 12; band++)
            {
                texts[(band - 1) * 2] = GetApex310TextBox(band, 1)?.Text ?? "";
                texts[(band - 1) * 2 + 1] = GetApex310TextBox(band, 2)?.Text ?? "";
            }
            return texts;
        }

        /// <summary>
        /// Writes only flagged bands, turning null texts into empty strings and skipping missing
        /// boxes. Expects 12 flags and 24 texts.
        /// </summary>
        private void UpdateApex310GridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null)
            {
                return;
            }

            for (var band = 1; band <= 12; band++)
            {
                if (!updatedBands[band - 1])
                {
                    continue;
                }

                var leftTextBox = GetApex310TextBox(band, 1);
                var rightTextBox = GetApex310TextBox(band, 2);
                if (leftTextBox != null)
                {
                    leftTextBox.Text = texts[(band - 1) * 2] ?? "";
                }

                if (rightTextBox != null)
                {
                    rightTextBox.Text = texts[(band - 1) * 2 + 1] ?? "";
                }
            }
        }

        /// <summary>
        /// Linear search of apex310_grid by the attached Row and Column values.
        /// </summary>
        private TextBox GetApex310TextBox(int row, int column)
        {
            return apex310_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Disables the sync and save buttons while busy; the boxes remain editable.
        /// </summary>
        private void SetApex310OperationBusy(bool busy, string status)
        {
            apex310OperationBusy = busy;
            apex310_sync_button.IsEnabled = !busy;
            apex310_save_button.IsEnabled = !busy;
            apex310_operation_status.Text = status;
        }

        /// <summary>
        /// Same sync flow as the other devices, for gp290v2_grid, through
        /// TryBeginGp290V2CommunicationOperation.
        /// </summary>
        private async void Gp290V2_sync(object sender, RoutedEventArgs e)
        {
            if (!TryBeginGp290V2CommunicationOperation()) return;
            SetGp290V2OperationBusy(true, "Syncing...");

            try
            {
                string[] texts = null;
                bool[] syncedBands = null;
                // The out values come back through captured locals, which are read once the await
                // has resumed on the UI thread.
                var result = await Task.Run(() => Plugin.SyncGp290V2PopupTexts(out texts, out syncedBands));
                UpdateGp290V2GridTexts(texts, syncedBands);
                gp290v2_operation_status.Text = result ? "Sync complete" : "Sync completed with errors";
            }
            catch (Exception ex)
            {
                gp290v2_operation_status.Text = "Sync failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 290 GPX sync failed: " + ex.Message);
            }
            finally
            {
                SetGp290V2OperationBusy(false, gp290v2_operation_status.Text);
            }
        }

        /// <summary>
        /// Gp290V2 gate: it refuses with "Please wait..." when busy or before the deadline, and
        /// otherwise stamps a new deadline one second ahead.
        /// </summary>
        private bool TryBeginGp290V2CommunicationOperation()
        {
            if (gp290v2OperationBusy)
            {
                gp290v2_operation_status.Text = "Please wait...";
                return false;
            }

            var now = DateTime.UtcNow;
            if (now < gp290v2CommunicationCooldownUntilUtc)
            {
                gp290v2_operation_status.Text = "Please wait...";
                return false;
            }

            gp290v2CommunicationCooldownUntilUtc = now + WheelCommunicationCooldown;
            return true;
        }

        /// <summary>
        /// Collects the Gp290V2 texts before marking busy, saves them through the plugin, and on
        /// success replaces all twelve bands with the plugin's stored values.
        /// </summary>
        private void Gp290V2_save(object sender, RoutedEventArgs e)
        {
            var texts = GetGp290V2GridTexts();
            SetGp290V2OperationBusy(true, "Saving...");
            try
            {
                if (Plugin.SaveGp290V2PopupTexts(texts))
                {
                    UpdateGp290V2GridTexts(Plugin.GetGp290V2PopupTexts(), Enumerable.Repeat(true, 12).ToArray());
                    gp290v2_operation_status.Text = "Save complete";
                }
                else
                {
                    gp290v2_operation_status.Text = "Save failed";
                }
            }
            catch (Exception ex)
            {
                gp290v2_operation_status.Text = "Save failed";
                SimHub.Logging.Current.Error("Syvatia Plugin 290 GPX save failed: " + ex.Message);
            }
            finally
            {
                SetGp290V2OperationBusy(false, gp290v2_operation_status.Text);
            }
        }

        /// <summary>
        /// Builds the 24-entry flat array from gp290v2_grid, using an empty string for any missing
        /// box.
        /// </summary>
        private string[] GetGp290V2GridTexts()
        {
            var texts = new string[24];
            for (var band = 1; band <= 12; band++)
            {
                texts[(band - 1) * 2] = GetGp290V2TextBox(band, 1)?.Text ?? "";
                texts[(band - 1) * 2 + 1] = GetGp290V2TextBox(band, 2)?.Text ?? "";
            }
            return texts;
        }

        /// <summary>
        /// Only bands whose flag is true change; the rest keep whatever the user typed. Expects 12
        /// flags and 24 texts.
        /// </summary>
        private void UpdateGp290V2GridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null)
            {
                return;
            }

            for (var band = 1; band <= 12; band++)
            {
                if (!updatedBands[band - 1])
                {
                    continue;
                }

                var leftTextBox = GetGp290V2TextBox(band, 1);
                var rightTextBox = GetGp290V2TextBox(band, 2);
                if (leftTextBox != null)
                {
                    leftTextBox.Text = texts[(band - 1) * 2] ?? "";
                }

                if (rightTextBox != null)
                {
                    rightTextBox.Text = texts[(band - 1) * 2 + 1] ?? "";
                }
            }
        }

        /// <summary>
        /// Finds a Gp290V2 box by attached row and column, or returns null.
        /// </summary>
        private TextBox GetGp290V2TextBox(int row, int column)
        {
            return gp290v2_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Sets the busy flag the 290 GPX gate reads. The buttons and status follow the busy state.
        /// </summary>
        private void SetGp290V2OperationBusy(bool busy, string status)
        {
            gp290v2OperationBusy = busy;
            gp290v2_sync_button.IsEnabled = !busy;
            gp290v2_save_button.IsEnabled = !busy;
            gp290v2_operation_status.Text = status;
        }

        /// <summary>
        /// Used by both GT300_apply and GT300_save on the UI thread. It produces 24 non-null
        /// entries, and band 12 fills indices 22 and 23.
        /// </summary>
        private string[] GetGt300GridTexts()
        {
            var texts = new string[24];
            for (var band = 1; band <= 12; band++)
            {
                texts[(band - 1) * 2] = GetGt300TextBox(band, 1)?.Text ?? "";
                texts[(band - 1) * 2 + 1] = GetGt300TextBox(band, 2)?.Text ?? "";
            }
            return texts;
        }

        /// <summary>
        /// Writes only flagged bands into gt300_grid, with null texts shown as empty and missing
        /// boxes skipped.
        /// </summary>
        private void UpdateGt300GridTexts(string[] texts, bool[] updatedBands)
        {
            if (texts == null || updatedBands == null)
            {
                return;
            }

            for (var band = 1; band <= 12; band++)
            {
                if (!updatedBands[band - 1])
                {
                    continue;
                }

                var leftTextBox = GetGt300TextBox(band, 1);
                var rightTextBox = GetGt300TextBox(band, 2);
                if (leftTextBox != null)
                {
                    leftTextBox.Text = texts[(band - 1) * 2] ?? "";
                }

                if (rightTextBox != null)
                {
                    rightTextBox.Text = texts[(band - 1) * 2 + 1] ?? "";
                }
            }
        }

        /// <summary>
        /// Linear search of gt300_grid by attached row and column, returning null when the cell
        /// holds no TextBox.
        /// </summary>
        private TextBox GetGt300TextBox(int row, int column)
        {
            return gt300_grid.Children.OfType<TextBox>().FirstOrDefault(textBox =>
                Grid.GetRow(textBox) == row && Grid.GetColumn(textBox) == column);
        }

        /// <summary>
        /// The flag must be written before SetGt300CommunicationButtonsEnabled runs, because that
        /// method reads it.
        /// </summary>
        private void SetGt300OperationBusy(bool busy, string status)
        {
            gt300OperationBusy = busy;
            SetGt300CommunicationButtonsEnabled(!busy);
            gt300_save_button.IsEnabled = !busy;
            gt300_operation_status.Text = status;
        }

        /// <summary>
        /// Enables sync only when asked to and not busy. Called with !busy after the flag is set,
        /// it gives false while busy and true once cleared: busy = false gives true &amp;&amp;
        /// !false, which is true.
        /// </summary>
        private void SetGt300CommunicationButtonsEnabled(bool enabled)
        {
            var communicationAllowed = enabled && !gt300OperationBusy;
            gt300_sync_button.IsEnabled = communicationAllowed;
        }

        /// <summary>
        /// Must follow the plugin-taking constructor, since the grid builders read Plugin. Then
        /// fills the Max01 boxes from the JSON file, builds the other band grids, sets every image,
        /// and starts the update check without waiting for it.
        /// </summary>
        public void init()
        {
            // Fills boxes already present in max01_grid from the JSON file. No builder for that
            // grid runs in init.
            MAX01_load();
            // Each builder pulls its current texts from Plugin when it runs.
            InitializeGt300Grid();
            InitializeMax01V2Grid();
            InitializeApex310Grid();
            InitializeGp290V2Grid();
            InitializeWheel280FrGrid();
            // Each image comes from an embedded System.Drawing bitmap re-encoded as PNG. Several
            // controls decode the same resource separately.
            wheel280Frad_image.Source = ConvertBitmapToImageSource(Properties.Resources._280FR);
            csdNanoad_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano);
            logo_image.Source = ConvertBitmapToImageSource(Properties.Resources.logo);
            pw_image.Source = ConvertBitmapToImageSource(Properties.Resources.pw1);
            max01_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            max01v2_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            gp_image.Source = ConvertBitmapToImageSource(Properties.Resources._290gp);
            gp290v2_image.Source = ConvertBitmapToImageSource(Properties.Resources._290_GPX);
            csd_wide_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_X);
            sgt_image.Source = ConvertBitmapToImageSource(Properties.Resources._300gt);
            apex_image.Source = ConvertBitmapToImageSource(Properties.Resources._310apex);
            hao_image.Source = ConvertBitmapToImageSource(Properties.Resources.hao);
            wheel280Fr_image.Source = ConvertBitmapToImageSource(Properties.Resources._280FR);
            chs_image.Source = ConvertBitmapToImageSource(Properties.Resources.CHS);
            gtdash_image.Source = ConvertBitmapToImageSource(Properties.Resources.gt_dash);
            hypercardash_image.Source = ConvertBitmapToImageSource(Properties.Resources.hypercardash);
            pink_image.Source = ConvertBitmapToImageSource(Properties.Resources.PINK);
            csd_nano_pacelogic_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_Pacelogic);
            csd_nano_rain_master_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_Rain_Master_MAX01_Encoder_Remap);
            csd_nano_lmdh_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_LMDH_RaceLab_Multicore_MAX01_Encoder_Remap);
            csd_nano_gt3_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_GT3_RaceControl_MultiCore);
            csd_nano_spring_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_Spring);
            syvatia_x_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.SYVATIA_X);
            racelogic_dashboard_image.Source = ConvertBitmapToImageSource(Properties.Resources.RACELOGIC_for_CSD_Nano);
            max01ad_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            max01v2ad_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            gt300ad_image.Source = ConvertBitmapToImageSource(Properties.Resources._300gt);
            apex310ad_image.Source = ConvertBitmapToImageSource(Properties.Resources._310apex);
            gp290v2ad_image.Source = ConvertBitmapToImageSource(Properties.Resources._290_GPX);
            gt300themes_image.Source = ConvertBitmapToImageSource(Properties.Resources._300gt);
            sgtled_image.Source = ConvertBitmapToImageSource(Properties.Resources._300gt);
            gt300rotary_image.Source = ConvertBitmapToImageSource(Properties.Resources._300gt);
            max01themes_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            max01led_image.Source = ConvertBitmapToImageSource(Properties.Resources.max01);
            gp290themes_image.Source = ConvertBitmapToImageSource(Properties.Resources._290gp);
            csd_image.Source = ConvertBitmapToImageSource(Properties.Resources._20260120_144954);
            csd_nano_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano);
            max01_neon_light_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.Max_01_Encoder_Remap_Neon_Light);
            max01_gulf_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.Max_01_Gulf_Theme_Encoder_Remap_overlay);
            csd_nano_rain_master_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_Rain_Master_Overlay);
            gt3_racecontrol_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.GT3_RaceControl_MultiCore_Overlay);
            lmdh_racelab_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.LMDH_RaceLab_MultiCore_Overlay);
            csd_nano_pacelogic_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.CSD_Nano_Pacelogic_Max_01_Encoder_Remap_Overlay);
            max01_encoder_remap_overlay_image.Source = ConvertBitmapToImageSource(Properties.Resources.MAX_01_SimHub_Encoders_Remap_overlay);

            label_version.Text = "Syvatia Plugin V" + Plugin.version;
            label_update.Text = "Checking update...";
            // init returns before the check finishes. label_update keeps "Checking update..."
            // until CheckPluginUpdateAsync writes the result.
            _ = CheckPluginUpdateAsync();
        }

        /// <summary>
        /// Asks PluginUpdateService whether a version newer than Plugin.version exists and updates
        /// the label to match. Every exception is caught and logged, and false is returned, so the
        /// fire-and-forget call in init cannot fault unobserved.
        /// </summary>
        private async Task<bool> CheckPluginUpdateAsync()
        {
            try
            {
                // Passes the running version. A null result is handled below the same way as no
                // update.
                var updateInfo = await PluginUpdateService.CheckAsync(Plugin.version);

                // Label changes go through the control's Dispatcher. Awaiting the returned Task
                // means true is returned only after the labels are updated.
                await Dispatcher.InvokeAsync(() =>
                {
                    // When HasUpdate is false or the result is null, the cached update is cleared,
                    // so the next label click runs a fresh check.
                    availableUpdate = updateInfo != null && updateInfo.HasUpdate ? updateInfo : null;
                    if (availableUpdate != null)
                    {
                        label_update.Text = "New version " + availableUpdate.Version + " available";
                        label_update.Foreground = new SolidColorBrush(Colors.DeepSkyBlue);
                        label_update.ToolTip = "Click to download and run the latest plugin installer.";
                    }
                    else
                    {
                        label_version.Text = "Syvatia Plugin V" + Plugin.version;
                        label_update.Text = "Up to date";
                        label_update.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(111, 111, 111));
                        label_update.ToolTip = "Syvatia Plugin is up to date.";
                    }
                }).Task;
                // True only means the check completed; availableUpdate tells whether an update
                // exists.
                return true;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Syvatia Plugin update check failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Click on the update label. With no cached update it re-checks, then asks for
        /// confirmation, downloads and starts the installer, and asks the host to shut down.
        /// </summary>
        private async void UpdateLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click while a previous click's check, dialog or download is still pending is
            // ignored.
            if (updateBusy)
            {
                return;
            }

            try
            {
                updateBusy = true;
                if (availableUpdate == null)
                {
                    label_update.Text = "Checking update...";
                    // False here means the check threw, and the exception has already been logged.
                    if (!await CheckPluginUpdateAsync())
                    {
                        MessageBox.Show("Update check failed.", "Syvatia Plugin Update", MessageBoxButton.OK, MessageBoxImage.Error);
                        label_update.Text = "Update check failed";
                        return;
                    }
                    // The check completed but found nothing newer, so the user is told and nothing
                    // is downloaded.
                    if (availableUpdate == null)
                    {
                        MessageBox.Show("Syvatia Plugin is already up to date.", "Syvatia Plugin Update", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // Any answer other than Yes returns, and finally still clears updateBusy.
                if (MessageBox.Show("A new Syvatia Plugin version is available. The installer will update the plugin and its support files. SimHub will close after the installer starts.\n\nFinish the installation and select Start SimHub on the final page.\n\nDownload and install now?", "Syvatia Plugin Update", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                {
                    return;
                }

                label_update.Text = "Downloading installer...";
                // If the download or the start throws, the catch reports it and shutdown is never
                // requested.
                await PluginUpdateService.DownloadAndStartInstallerAsync(availableUpdate);
                label_update.Text = "Installer started. Closing SimHub...";
                // Shutdown is requested only after the installer has been started.
                PluginUpdateService.RequestSimHubShutdown();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("Syvatia Plugin update failed: " + ex);
                MessageBox.Show("Update failed: " + ex.Message, "Syvatia Plugin Update", MessageBoxButton.OK, MessageBoxImage.Error);
                label_update.Text = "Update failed";
            }
            finally
            {
                // Cleared on every exit path, including early returns, so the label can be clicked
                // again.
                updateBusy = false;
            }
        }

        /// <summary>
        /// Fills the Max01 boxes from the JSON file using the keys MAX01_save writes. A missing key
        /// casts to a null string and shows as empty. A missing file, invalid JSON, or a value that
        /// can't convert to string is caught and logged, leaving boxes filled earlier in the loop
        /// unchanged.
        /// </summary>
        public void MAX01_load()
        {
            try
            {
                JObject jsonData = JObject.Parse(File.ReadAllText(SyvatiaPlugin.Max01ConfigPath));
                for (int row = 1; row < 13; ++row)
                {
                    var textBox = max01_grid.Children.OfType<TextBox>().FirstOrDefault(x => Grid.GetRow(x) == row && Grid.GetColumn(x) == 1);
                    if (textBox != null)
                        textBox.Text = (string)jsonData["band" + row + " l"] ?? "";
                    textBox = max01_grid.Children.OfType<TextBox>().FirstOrDefault(x => Grid.GetRow(x) == row && Grid.GetColumn(x) == 2);
                    if (textBox != null)
                        textBox.Text = (string)jsonData["band" + row + " r"] ?? "";
                }
            }
            catch { SimHub.Logging.Current.Error("Cannot load Max01 Config file"); }
        }

        /// <summary>
        /// Vertical offset of the general tab's scroll viewer, saved when the tab is left and
        /// restored when it is shown or its viewer loads again.
        /// </summary>
        private double generalScrollOffset = 0;
        private void SHTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so a selection change in a nested list
            // or combo box also arrives here. Only the tab control's own event may move the saved
            // offset.
            if (e.OriginalSource != sender)
                return;

            // Save scroll position
            if (e.RemovedItems.Contains(general_tab))
                generalScrollOffset = general_scroll_viewer.VerticalOffset;

            // Restore scroll position
            if (e.AddedItems.Contains(general_tab))
                general_scroll_viewer.ScrollToVerticalOffset(generalScrollOffset);
        }

        private void GeneralScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Reapplies the saved offset whenever the viewer loads, for example after its tab
            // content has been reloaded.
            general_scroll_viewer.ScrollToVerticalOffset(generalScrollOffset);
        }

        /// <summary>
        /// Downloads a dashboard file and, when a path comes back, opens it with
        /// NetDownload.RunFile. A null path skips opening.
        /// </summary>
        private async void GTDash_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/2/f/83/SYVATIA GT v1.2.simhubdash", NetDownload.GetSafeSavePath("GT v1.2.simhubdash"));
            if (filePath != null)
            {
                NetDownload.RunFile(filePath);
            }
        }

        /// <summary>
        /// Same download-then-open pattern as the other dashboard installers, with a different
        /// remote file and local name.
        /// </summary>
        private async void HyperCarDash_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/a/a/4c/SYVATIA HYPER CAR v1.0.simhubdash", NetDownload.GetSafeSavePath("HYPER CAR v1.0.simhubdash"));
            if (filePath != null)
            {
                NetDownload.RunFile(filePath);
            }
        }

        /// <summary>
        /// Downloads an archive and, on success, opens Explorer with the file selected instead of
        /// running it.
        /// </summary>
        private async void GT300ThemesPack_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("Syvatia 300 GT Themes Pack V1.1.rar");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/c/f/4f/Syvatia 300 GT Themes Pack V1.1.rar", filePath);
            if (downloadedFilePath != null)
            {
                // "/select," makes Explorer open the containing folder with the file highlighted.
                // The quotes keep names with spaces intact. It uses the requested save path, while
                // the returned path only decides whether to open.
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        /// <summary>
        /// Same download-and-reveal pattern as the other pack buttons.
        /// </summary>
        private async void Max01ThemesPack_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("Syvatia Max 01 Themes Pack V1.1.rar");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/1/8/7a/Syvatia Max 01 Themes Pack V1.1.rar", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        private async void Gp290ThemesPack_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("Syvatia 290 GP Themes Pack V1.2.rar");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/e/2/09/Syvatia 290 GP Themes Pack V1.2.rar", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        /// <summary>
        /// Downloads an LED profile under a local name that differs from the remote file name, then
        /// reveals it in Explorer.
        /// </summary>
        private async void Max01LEDProfile_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("MAX 01 LED Profile (Kiro Custom) V0.6.ledsprofile");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/6/2/d4/Any Game - SYVATIA  MAX01 TELEMETRY- V0.6 BETA -by Kiro.ledsprofile", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        private async void GT300LED_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("300GT LED Profile V1.6 - Individual (ungrouped).ledsprofile");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/3/8/78/SYVATIA 300GT LED Profile V1.6 - Individual (ungrouped).ledsprofile", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        /// <summary>
        /// Downloads a zip archive and reveals it in Explorer on success.
        /// </summary>
        private async void GT300RotaryPositionLEDsProfileDownLoadBtn_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("300 GT SimHub Rotary Position.zip");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/3/f/73/300 GT SimHub Rotary Position.zip", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        /// <summary>
        /// Downloads a dashboard and opens it when the download returns a path.
        /// </summary>
        private async void StrongPinkDashboardBtn_Click(object sender, RoutedEventArgs e)
        {
            var filePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/b/a/48/SYVATIA STRONG PINK.simhubdash", NetDownload.GetSafeSavePath("SYVATIA STRONG PINK.simhubdash"));
            if (filePath != null)
            {
                NetDownload.RunFile(filePath);
            }
        }

        /// <summary>
        /// This and the following install buttons delegate to DownloadAndOpenSimHubDashAsync with a
        /// remote file and local name.
        /// </summary>
        private async void CsdNanoPacelogicDashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/d/4/a2/Syvatia CSD Nano Pacelogic V1.1.simhubdash", "Syvatia CSD Nano Pacelogic V1.1.simhubdash");
        }

        private async void CsdNanoRainMasterDashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/5/2/7c/Syvatia CSD Nano Rain Master MAX01 Encoder Remap.simhubdash", "Syvatia CSD Nano Rain Master MAX01 Encoder Remap.simhubdash");
        }

        private async void CsdNanoLmdhDashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/1/d/94/Syvatia CSD Nano LMDH RaceLab Multicore MAX01 Encoder Remap.simhubdash", "Syvatia CSD Nano LMDH RaceLab Multicore MAX01 Encoder Remap.simhubdash");
        }

        private async void CsdNanoGt3Dashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/0/5/b7/Syvatia CSD Nano GT3 RaceControl MultiCore V 1.4.simhubdash", "Syvatia CSD Nano GT3 RaceControl MultiCore V 1.4.simhubdash");
        }

        /// <summary>
        /// Zip archive, so it is revealed in Explorer rather than opened with RunFile.
        /// </summary>
        private async void CsdNanoSpringDashboard_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("Syvatia CSD Nano Spring V1.1.zip");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/5/4/09/Syvatia CSD Nano Spring V1.1.zip", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        private async void SyvatiaXDashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/a/8/a7/SYVATIA X.simhubdash", "SYVATIA X.simhubdash");
        }

        private async void RaceLogicDashboard_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/9/9/1c/RACELOGIC for CSD Nano v1.0.1.simhubdash", "RACELOGIC for CSD Nano v1.0.1.simhubdash");
        }

        private async void Max01NeonLightOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/a/1/51/Syvatia Max 01 Encoder Remap Neon Light.simhubdash", "Syvatia Max 01 Encoder Remap Neon Light.simhubdash");
        }

        private async void Max01GulfOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/9/4/1a/Syvatia Max 01 Gulf Theme Encoder Remap overlay.simhubdash", "Syvatia Max 01 Gulf Theme Encoder Remap overlay.simhubdash");
        }

        private async void CsdNanoRainMasterOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/7/1/c4/Syvatia CSD Nano Rain Master Overlay.simhubdash", "Syvatia CSD Nano Rain Master Overlay.simhubdash");
        }

        private async void Gt3RaceControlOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/1/9/cf/Syvatia GT3 RaceControl MultiCore Overlay.simhubdash", "Syvatia GT3 RaceControl MultiCore Overlay.simhubdash");
        }

        private async void LmdhRaceLabOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/9/2/8c/Syvatia LMDH RaceLab MultiCore Overlay.simhubdash", "Syvatia LMDH RaceLab MultiCore Overlay.simhubdash");
        }

        private async void CsdNanoPacelogicOverlay_InstallButton_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndOpenSimHubDashAsync("https://downloads.example/file/7/c/c0/Syvatia CSD Nano Pacelogic Max 01 Encoder Remap Overlay.simhubdash", "Syvatia CSD Nano Pacelogic Max 01 Encoder Remap Overlay.simhubdash");
        }

        /// <summary>
        /// Zip archive, handled with the same reveal-in-Explorer pattern as the other packs.
        /// </summary>
        private async void Max01EncoderRemapOverlay_DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = NetDownload.GetSafeSavePath("MAX 01 SimHub Encoders Remap overlay.zip");
            var downloadedFilePath = await NetDownload.DownloadFileAsync("https://downloads.example/file/2/3/6f/MAX 01 SimHub Encoders Remap overlay.zip", filePath);
            if (downloadedFilePath != null)
            {
                Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            }
        }

        /// <summary>
        /// Shared download-and-open step. It resolves the local path through GetSafeSavePath,
        /// downloads to it, and runs that path only when the download returns non-null.
        /// </summary>
        private async Task DownloadAndOpenSimHubDashAsync(string url, string fileName)
        {
            var filePath = NetDownload.GetSafeSavePath(fileName);
            var downloadedFilePath = await NetDownload.DownloadFileAsync(url, filePath);
            if (downloadedFilePath != null)
            {
                NetDownload.RunFile(filePath);
            }
        }
    }

}
