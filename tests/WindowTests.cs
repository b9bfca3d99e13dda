/*
 * Drives CustomerWindow on a dedicated STA thread running its own message loop. OnWindow shows the
 * window, runs a test's steps once it is shown, then closes it and rethrows any failure on the
 * test thread. Field reads private controls by reflection, and Find searches the control tree.
 * Tests cover initial focus and the close button, address validation and clipboard copy, the setup
 * button during its run, and Theme.Rounded geometry.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarroTra;
using SyriLix.Client;
using Xunit;

namespace Almerio.Tests {
    // Needs an X display: the README's test command runs under xvfb-run.
    public class WindowTests {
        /// <summary>
        /// Steps run from Shown, when the window has a handle and focus. Closing it afterwards ends
        /// Application.Run and lets the thread finish. The 60-second Join turns a hang into a
        /// failed assertion.
        /// </summary>
        private static void OnWindow(Func<CustomerWindow, Task> steps) {
            // Set on the window thread and read only after Join. ExceptionDispatchInfo keeps the
            // original stack trace when rethrown.
            ExceptionDispatchInfo failure = null;
            Thread thread = new Thread(delegate () {
                using (CustomerWindow window = new CustomerWindow()) {
                    // Application.Run installs the Windows Forms synchronization context, so
                    // awaits inside steps resume on the window thread.
                    window.Shown += async delegate {
                        try { await steps(window); } catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                        // A step may already have closed and disposed the window, as the
                        // close-button test does.
                        if (!window.IsDisposed) window.Close();
                    };
                    Application.Run(window);
                }
            });
            // The clipboard and Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "A janela não fechou.");
            if (failure != null) failure.Throw();
        }

        private static T Field<T>(CustomerWindow window, string name) {
            return (T)typeof(CustomerWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        /// <summary>
        /// Depth-first pre-order search: a matching parent is returned before its children, and
        /// null means nothing matched.
        /// </summary>
        private static Control Find(Control parent, Func<Control, bool> match) {
            foreach (Control child in parent.Controls) {
                if (match(child)) return child;
                Control found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void WindowStartsOnTheAddressBoxAndItsCloseButtonClosesIt() {
            OnWindow(delegate (CustomerWindow window) {
                Assert.Same(Field<TextBox>(window, "address"), window.ActiveControl);
                Assert.Equal("NO MÓDULO USB, AVANCE E COLE O ENDEREÇO COM CTRL+V.", Field<Label>(window, "feedback").Text);
                ((Button)Find(window, control => control.AccessibleName == "Fechar")).PerformClick();
                Assert.True(window.IsDisposed);
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void OpenAndCopyRefusesABadAddressAndCopiesTheNormalizedOne() {
            OnWindow(delegate (CustomerWindow window) {
                TextBox address = Field<TextBox>(window, "address");
                Label feedback = Field<Label>(window, "feedback");
                // Seeding the clipboard shows that a refused address leaves it untouched.
                Clipboard.SetText("antes");
                address.Text = "  ";
                ((IButtonControl)window.AcceptButton).PerformClick();
                Assert.StartsWith("Confira o endereço.", feedback.Text);
                Assert.Equal(Theme.Amber, feedback.ForeColor);
                Assert.Equal("antes", Clipboard.GetText());

                address.Text = "tecnico.exemplo.com.br:040009";
                ((IButtonControl)window.AcceptButton).PerformClick();
                // The normalized address is copied even though the feedback then reports the USB
                // module missing.
                Assert.Equal("tecnico.exemplo.com.br:40009", Clipboard.GetText());
                Assert.Equal("O módulo USB está ausente deste pacote.", feedback.Text);
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void ViewerSetupDisablesItsButtonUntilItEnds() {
            OnWindow(async delegate (CustomerWindow window) {
                Label feedback = Field<Label>(window, "feedback");
                Button setup = (Button)Find(window, control => control.Text == "INSTALAR ULTRAVIEWER");
                setup.PerformClick();
                // Disabling the button and setting the feedback happen synchronously inside the
                // click.
                Assert.False(setup.Enabled);
                Assert.Equal("Abrindo o instalador do UltraViewer…", feedback.Text);
                // Polls up to 600 × 50 ms = 30 s, yielding to the message loop each time, until
                // the button is re-enabled.
                for (int wait = 0; wait < 600 && !setup.Enabled; wait++) await Task.Delay(50);
                Assert.True(setup.Enabled);
                // Any of three end messages is accepted, since which one appears depends on the
                // machine.
                Assert.Contains(feedback.Text, new[] { "O download oficial do UltraViewer foi aberto no navegador.",
                    "O instalador do UltraViewer não pôde ser aberto.", "Não foi possível iniciar a instalação do UltraViewer." });
            });
        }

        [Fact]
        public void RoundedClampsTheDiameterAndLeavesAnEmptyRectangleEmpty() {
            // With a 20×6 rectangle and diameter 5, the path's bounds must still match the
            // rectangle to three decimals.
            using (var path = Theme.Rounded(new Rectangle(0, 0, 20, 6), 5)) {
                RectangleF bounds = path.GetBounds();
                Assert.Equal(20, bounds.Width, 3);
                Assert.Equal(6, bounds.Height, 3);
            }
            // An empty rectangle must produce a path with no points.
            using (var path = Theme.Rounded(Rectangle.Empty, 5)) Assert.Equal(0, path.PointCount);
        }
    }
}
