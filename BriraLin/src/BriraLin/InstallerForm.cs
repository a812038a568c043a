/*
 * Runs the installer window. The button drives one install through InstallerEngine.InstallAsync,
 * and each progress report updates the bar and the status label. The _cancellation field is set
 * from the start of an install until its finally block, and both the button and the closing
 * handler read it to choose between starting, cancelling and closing. A close request during an
 * install is refused and turned into a cancel. It is remembered in _closeWhenDone, so the form
 * closes once InstallAsync has returned.
 */
using System.Reflection;
using System.Text.RegularExpressions.Generated;

namespace BriraLin
{
    /// <summary>
    /// The installer window: the product, an Install button, then the progress and the result.
    /// During the install the button cancels, and closing the window cancels first.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        private readonly Button _button = new() { Text = "Install", Width = 100, Height = 30 };
        private readonly ProgressBar _progress = new() { Width = 400, Height = 20 };
        private readonly Label _status = new() { Width = 400, Height = 64, Text = "Ready to install." };
        private CancellationTokenSource? _cancellation;
        private bool _installed;
        private bool _closeWhenDone;

        public InstallerForm()
        {
            Text = $"{InstallerSettings.ProductDisplayName} Setup";
            ClientSize = new Size(440, 340);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(InstallerSettings.LogoResourceName);
            // A missing logo resource leaves the picture box empty instead of failing. The stream
            // is not disposed, because Image.FromStream needs it to stay open for as long as the
            // image is used.
            var logo = new PictureBox { Width = 96, Height = 96, SizeMode = PictureBoxSizeMode.Zoom, Image = logoStream == null ? null : Image.FromStream(logoStream) };
            var product = new Label
            {
                AutoSize = true,
                Text = $"{InstallerSettings.ProductDisplayName}\nVersion {InstallerSettings.ProductVersion}\n{InstallerSettings.Publisher}",
            };
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
            layout.Controls.AddRange(new Control[] { logo, product, _progress, _status, _button });
            Controls.Add(layout);

            _button.Click += async (_, _) => await OnButtonClickAsync();
            FormClosing += (_, e) =>
            {
                if (_cancellation == null) return;
                // Cancelling the close keeps the window up while the install unwinds.
                // OnButtonClickAsync then calls Close again, and by then _cancellation is null, so
                // this handler lets it through.
                e.Cancel = true;
                _closeWhenDone = true;
                _cancellation.Cancel();
            };
        }

        private async Task OnButtonClickAsync()
        {
            // After a successful install the button reads Close, so a click ends the form.
            if (_installed) { Close(); return; }
            // A click during an install only requests cancellation; the running call reports the
            // outcome when it unwinds.
            if (_cancellation != null) { _cancellation.Cancel(); return; }

            var running = InstallerEngine.GetRunningAutodeskApplications();
            // Declining the warning returns before _cancellation is set, so nothing has started
            // and the button still reads Install.
            if (running.Count > 0 && MessageBox.Show(this,
                    $"These Autodesk applications are running:\n\n{string.Join("\n", running)}\n\nClose them before installing. Install anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            _cancellation = new CancellationTokenSource();
            _button.Text = "Cancel";
            // Progress<T> is created on the UI thread, so its callbacks run there and may touch
            // the controls. p.Percent must stay within the bar's default 0 to 100 range, or
            // setting Value throws.
            var progress = new Progress<InstallProgress>(p => { _progress.Value = p.Percent; _status.Text = p.Message; });
            try
            {
                var result = await InstallerEngine.InstallAsync(progress, _cancellation.Token);
                _status.Text = $"{result.BundleName} was installed in {result.InstallPath}";
                _installed = true;
            }
            catch (OperationCanceledException)
            {
                _status.Text = "The installation was cancelled.";
            }
            catch (Exception ex)
            {
                // The installer log keeps the full message, paths included.
                _status.Text = "The installation failed: " + WindowsPathRegex.Instance.Replace(ex.Message, string.Empty);
            }
            finally
            {
                // Runs after success, cancel and failure alike, so the form always returns to an
                // idle state with the button relabelled.
                _cancellation.Dispose();
                _cancellation = null;
                _button.Text = _installed ? "Close" : "Install";
            }
            // Reached only after the result text is set, so a close requested mid-install happens
            // once the install has fully stopped.
            if (_closeWhenDone) Close();
        }
    }
}
