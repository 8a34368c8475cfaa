/*
 * Tests three AV components against real resources: registry scanning by SearchHistory, image
 * state changes and sizing of CircularImageButton, and alignment mapping in Skin. The registry
 * tests use a real key under HKEY_CURRENT_USER. That key is wiped before and after each test, so
 * every test starts from a missing key.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AV;
using AV.Buttons;
using AV.History;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Test classes in the same collection never run in parallel, which keeps other users of this
    /// real key from interfering.
    /// </summary>
    [Collection("Registry")]
    public class SearchHistoryTests : IDisposable
    {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\WordWheelQuery";

        public SearchHistoryTests()
        {
            // Passing false makes a missing key a no-op instead of an exception, so both setup and
            // teardown can always run.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }

        /// <summary>
        /// Calling CancelAsync before construction means CancellationPending is already true when
        /// GetItems runs. GetItems must still return true in that case.
        /// </summary>
        private static SearchHistory Scan(bool cancel)
        {
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            if (cancel)
            {
                worker.CancelAsync();
            }
            var scanner = new SearchHistory(worker);
            Assert.True(scanner.GetItems());
            return scanner;
        }

        [Fact]
        public void ListsValuesAndSubkeyValuesUnderTheKeysFullName()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("MRUList", "a");
                using (RegistryKey sub = key.CreateSubKey("Zip"))
                {
                    sub.SetValue("0", "report");
                }
            }

            SearchHistory scanner = Scan(false);

            // Items carry the hive's full name plus the key path. A value inside the Zip subkey
            // appears as root\Zip\0, and the key's own value appears as root\MRUList.
            string root = @"HKEY_CURRENT_USER\" + KeyPath;
            // The comparison ignores case, so only the names and their order are checked.
            Assert.Equal(new[] { root + @"\MRUList", root + @"\Zip\0" }, scanner.Items.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void AMissingKeyIsAnEmptySuccess()
        {
            // No key was created, yet GetItems still returns true (asserted inside Scan) and lists
            // nothing.
            Assert.Empty(Scan(false).Items);
        }

        [Fact]
        public void ACancelledWorkerStopsBeforeTheFirstItem()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("MRUList", "a");
            }

            // The value exists, but the cancelled worker stops the scan before it is listed.
            Assert.Empty(Scan(true).Items);
        }
    }

    public class ImageButtonTests
    {
        /// <summary>
        /// Exposes the protected mouse and click handlers. It gives each state its own 1x1 bitmap
        /// so that Assert.Same can tell which image is shown.
        /// </summary>
        private class Button : CircularImageButton
        {
            public Button()
            {
                ImageNormal = new Bitmap(1, 1);
                ImageTracking = new Bitmap(1, 1);
                ImagePressed = new Bitmap(1, 1);
                ImageDisabled = new Bitmap(1, 1);
                Image = ImageNormal;
            }

            public void Enter() { OnMouseEnter(EventArgs.Empty); }
            public void Leave() { OnMouseLeave(EventArgs.Empty); }
            /// <summary>
            /// Left button, one click, at point (1,1).
            /// </summary>
            public void Down() { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)); }
            public void Press() { OnClick(EventArgs.Empty); }
        }

        [Fact]
        public void ShowsTheImageOfEachState()
        {
            var button = new Button();
            button.Enter();
            Assert.Same(button.ImageTracking, button.Image);
            button.Down();
            Assert.Same(button.ImagePressed, button.Image);
            // A click without HoldPress returns the button to its normal image and leaves it
            // unpressed.
            button.Press();
            Assert.Same(button.ImageNormal, button.Image);
            Assert.False(button.IsPressed);
            button.Leave();
            Assert.Same(button.ImageNormal, button.Image);
            button.Enabled = false;
            Assert.Same(button.ImageDisabled, button.Image);
            // While disabled, entering does not switch to the tracking image.
            button.Enter();
            Assert.Same(button.ImageDisabled, button.Image);
        }

        [Fact]
        public void HoldPressKeepsThePressedImageAfterTheMouseLeaves()
        {
            // With HoldPress, a click leaves IsPressed true, and the pressed image outlasts the
            // mouse leaving.
            var button = new Button { HoldPress = true };
            button.Enter();
            button.Press();
            Assert.True(button.IsPressed);
            button.Leave();
            Assert.Same(button.ImagePressed, button.Image);
        }

        [Fact]
        public void TextFitSetsTheWidthToTheTextAndMarginsAndIsTextFitIsStrict()
        {
            // A margin of 3 on every side adds 6 to the width: 3 left and 3 right.
            var button = new Button { Margin = new Padding(3), Text = "Scan now" };
            int textWidth = TextRenderer.MeasureText("Scan now", button.TextFont).Width;

            button.TextFit = true;
            Assert.Equal(textWidth + 6, button.Width);
            // IsTextFit is false at exactly text width plus margins. One more pixel makes it true.
            Assert.False(button.IsTextFit(button.TextFont));
            button.Width++;
            Assert.True(button.IsTextFit(button.TextFont));
        }

        [Fact]
        public void CircularButtonClipsItsCornersAfterAResize()
        {
            // Setting the size rebuilds the region. The centre (50,20) lies inside it, and the
            // opposite corners (0,0) and (99,39) are cut away.
            var button = new Button { Size = new Size(100, 40) };
            Assert.True(button.Region.IsVisible(50, 20));
            Assert.False(button.Region.IsVisible(0, 0));
            Assert.False(button.Region.IsVisible(99, 39));
        }
    }

    public class SkinTests
    {
        /// <summary>
        /// The column of an alignment maps to the horizontal value and its row to the vertical one:
        /// Left or Top gives Near, Center or Middle gives Center, and Right or Bottom gives Far.
        /// </summary>
        [Theory]
        [InlineData(ContentAlignment.TopRight, StringAlignment.Far, StringAlignment.Near)]
        [InlineData(ContentAlignment.MiddleLeft, StringAlignment.Near, StringAlignment.Center)]
        [InlineData(ContentAlignment.BottomCenter, StringAlignment.Center, StringAlignment.Far)]
        public void MapsColumnAndRowOfAnAlignment(ContentAlignment alignment, StringAlignment horizontal, StringAlignment vertical)
        {
            Assert.Equal(horizontal, Skin.ConvertContentAlignmentToHorizontalStringAlignment(alignment));
            Assert.Equal(vertical, Skin.ConvertContentAlignmentToVerticalStringAlignment(alignment));
        }
    }
}
