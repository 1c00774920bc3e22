/*
 * Runs Form1 on a real message loop in three tests, reading control state from a Shown handler and
 * closing the form there so Application.Run returns before the asserts. A fourth test calls
 * HardwareLock.ReadHardwareLock directly for each LockCommand value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ProgramKeys;
using Xunit;

namespace Tests
{
    public class Tests
    {
        [Fact]
        public void WindowShowsRefusedKeyAndExitCloses()
        {
            var form = new Form1(0);
            string id = null;
            Color idBack = Color.Empty;
            bool updateEnabled = true;
            // Controls are read inside Shown because the form is then created and running;
            // clicking button2 must end Application.Run, which the IsDisposed assert confirms.
            form.Shown += (s, e) =>
            {
                id = form.Controls["tbID"].Text;
                idBack = form.Controls["tbID"].BackColor;
                updateEnabled = form.Controls["button1"].Enabled;
                ((Button)form.Controls["button2"]).PerformClick();
            };

            Application.Run(form);

            Assert.Equal("0", id);
            Assert.Equal(Color.Red, idBack);
            Assert.False(updateEnabled);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void ReadButtonShowsReadErrorDialog()
        {
            var form = new Form1(0);
            string message = null;
            Color back = Color.Empty;
            form.Shown += (s, e) =>
            {
                // The dialog lookup is queued with BeginInvoke so it runs from a message loop
                // after PerformClick has started, once the QuickDialog is open; its text and
                // colour are read before closing it.
                form.BeginInvoke((MethodInvoker)delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open is QuickDialog quick)
                        {
                            message = quick.label1.Text;
                            back = quick.BackColor;
                            quick.Close();
                            return;
                        }
                    }
                });
                ((Button)form.Controls["bnRead"]).PerformClick();
                form.Close();
            };

            Application.Run(form);

            Assert.Equal("Read Error!", message);
            Assert.Equal(Color.Red, back);
        }

        [Fact]
        public void SilentModeIsRefusedAndClosesOnceShown()
        {
            var form = new Form1(1);

            // xr is checked before Application.Run, so the constructor alone must set it for
            // silent mode.
            Assert.Equal(-5, form.xr);
            Application.Run(form);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void ReadHardwareLockFindsNoKeyForEveryCommand()
        {
            foreach (HardwareLock.LockCommand command in Enum.GetValues(typeof(HardwareLock.LockCommand)))
            {
                // With 0 as the second argument, every command must report NoneFound and leave all
                // three out values at zero.
                int result = HardwareLock.ReadHardwareLock((int)command, 0, out int return1, out int return2, out int return3);

                Assert.Equal((int)HardwareLock.LockResponse.NoneFound, result);
                Assert.Equal(new[] { 0, 0, 0 }, new[] { return1, return2, return3 });
            }
        }
    }
}
