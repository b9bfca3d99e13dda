/*
 * Main client window. The open action validates the pasted address, copies it to the clipboard and
 * starts the USB module process. If that process is still running, it only copies the address
 * again. A second action is bound to the installer setup, which reports through ShowFeedback. All
 * status text goes to one label, amber for problems and muted for normal guidance, and ShowUpdate
 * lets outside code post to it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using GarroTra;

namespace SyriLix.Client {
    internal sealed class CustomerWindow : AlmerioWindow {
        private static readonly Color Muted = Theme.Muted;
        private static readonly Color Amber = Theme.Amber;
        private readonly TextBox address;
        private readonly Label feedback;
        /// <summary>
        /// Holds the last module process started, so the window can tell whether it is still
        /// running. It is disposed and replaced when a new one starts.
        /// </summary>
        private Process module;
        public CustomerWindow() : base("ALMERIO CLIENTE", new Size(422, 360)) {
            var logo = Theme.AddMark(this, new Rectangle(16, 49, 42, 42)); logo.BackColor = Theme.Canvas;
            Theme.AddLabel(this, "ALMERIO", new Rectangle(69, 49, 219, 24), Theme.Text, 13.0F, true);
            Theme.AddLabel(this, "CLIENTE", new Rectangle(69, 73, 180, 17), Theme.Muted, 8.0F, false);
            Theme.AddLabel(this, "ATENDIMENTO USB", new Rectangle(16, 104, 390, 32), Theme.Text, 17.0F, true);
            var panel = Theme.AddBox(this, new Rectangle(16, 147, 390, 90), Theme.Surface);
            Theme.AddLabel(panel, "ENDEREÇO ENVIADO PELO TÉCNICO", new Rectangle(10, 8, 369, 22), Theme.Text, 8.75F, true);
            var entryBox = Theme.AddBox(panel, new Rectangle(10, 36, 370, 43), Theme.Field);
            // Borderless and nested in a Field-colored box, so the box's rounded outline acts as
            // the field's frame. Input is capped at 260 characters.
            address = new TextBox { Bounds = new Rectangle(10, 11, 350, 21), BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Green, Font = new Font("Consolas", 10.5F), MaxLength = 260, AccessibleName = "Endereço enviado pelo técnico" };
            entryBox.Controls.Add(address);
            var open = Theme.AddAction(this, "Abrir e copiar", new Rectangle(16, 251, 182, 45), false); open.Click += OpenSession;
            var setup = Theme.AddAction(this, "Instalar UltraViewer", new Rectangle(206, 251, 200, 45), false);
            UltraViewerSetup.Bind(setup, ShowFeedback);
            feedback = Theme.AddLabel(this, "NO MÓDULO USB, AVANCE E COLE O ENDEREÇO COM CTRL+V.", new Rectangle(16, 306, 390, 39), Theme.Muted, 8.5F, false);
            feedback.TextAlign = ContentAlignment.TopCenter;
            feedback.AccessibleName = "Instruções do atendimento";
            // Pressing Enter triggers the open action.
            AcceptButton = open;
            ActiveControl = address;
        }
        private void OpenSession(object sender, EventArgs args) {
            // Invalid input shows an example and refocuses the field, and it leaves the clipboard
            // and the process untouched.
            string value; if (!CustomerModule.TryAddress(address.Text, out value)) { ShowFeedback("Confira o endereço. Exemplo: tecnico.seudominio.com.br:40009", Amber); address.Focus(); return; }
            try {
                // While the earlier module is running only the clipboard is refreshed, so repeated
                // clicks do not start duplicates.
                if (module != null && !module.HasExited) { Clipboard.SetText(value); ShowFeedback("Endereço copiado. Volte à janela do módulo USB e cole no campo do técnico.", Muted); return; }
                // The copy happens before the launch, so an ExternalException from the clipboard
                // stops the launch. An earlier process that has exited is disposed first.
                Clipboard.SetText(value); if (module != null) module.Dispose(); module = null;
                module = CustomerModule.Open();
                ShowFeedback("NO MÓDULO USB, AVANCE E COLE O ENDEREÇO COM CTRL+V. CONECTE O CELULAR QUANDO O MÓDULO PEDIR.", Muted);
            } catch (Win32Exception exception) { ShowFeedback(exception.NativeErrorCode == 1223 ? "A abertura foi cancelada. Clique de novo e confirme a permissão do Windows." : "O módulo USB não abriu. " + exception.Message, Amber); }
            catch (ExternalException) { ShowFeedback("O Windows não conseguiu copiar o endereço. Tente novamente.", Amber); }
            catch (Exception exception) { ShowFeedback(exception.Message, Amber); }
        }
        /// <summary>
        /// Disposing the Process only releases the handle; the module itself keeps running after
        /// the window closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs args) { if (module != null) module.Dispose(); base.OnFormClosed(args); }
        private void ShowFeedback(string message, Color color) { feedback.Text = message; feedback.ForeColor = color; }
        internal void ShowUpdate(string message) { ShowFeedback(message, Muted); }
    }
}
