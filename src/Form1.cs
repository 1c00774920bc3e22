/*
 * Windows Forms window that reads a hardware key through HardwareLock.ReadHardwareLock, shows its
 * serial, expiry date, license count and two variable words, and, for a serial that passes the
 * table check, writes a new expiry date by calling the native KFUNC entry directly. ReadNow fills
 * the boxes and stores the serial in xr. WriteNow depends on that stored serial, so it must follow
 * a successful ReadNow. With Silent set to 1, the constructor reads and writes at once and the
 * window closes as soon as it is shown.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ProgramKeys
{
    public class Form1 : Form
    {
        /// <summary>
        /// A value of 1 gives the unattended run: the read and write happen in the constructor, and
        /// Form1_Shown closes the window. Any other value gives the interactive flow.
        /// </summary>
        public int Silent;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tb1;
        private System.Windows.Forms.TextBox tb0;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox tbID;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox tbDateMM;
        private System.Windows.Forms.TextBox tbDateYYYY;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox tbDateDD;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbNetwork;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button bnRead;

        /// <summary>
        /// Single native entry point: it takes a command code and three arguments and returns one
        /// 32-bit result, which KTASK splits into two 16-bit halves.
        /// </summary>
        [DllImport("KL2DLL32.DLL", CharSet = CharSet.Auto, EntryPoint = "KFUNC")]
        private static extern uint KFUNC(int Command, int Arg1, int Arg2, int Arg3);

        /// <summary>
        /// The low 16 bits go to Return1 and the high 16 bits to Return2. For example, 0x2F84D1D0
        /// gives Return1 0xD1D0 and Return2 0x2F84.
        /// </summary>
        public static void KTASK(int Command, int Arg2, int Arg3, int Arg4, out UInt16 Return1, out UInt16 Return2)
        {
            UInt32 arg = KFUNC(Command, Arg2, Arg3, Arg4);

            Return1 = (UInt16)(arg & 0xffff);
            Return2 = (UInt16)(arg >> 16);
        }
        /// <summary>
        /// Rotates a 16-bit value left by Counts, which must be 0 to 15. For example, 0x8001
        /// shifted by 1 is 0x10002; its low word 0x0002 ORed with the high part 1 gives 0x0003.
        /// </summary>
        private static UInt16 RotateLeft(UInt16 Target, int Counts)
        {
            Int32 Temp32 = (Int32)Target << Counts;

            return (UInt16)((Temp32 & 0xffff) | (Temp32 >> 16));
        }

        /// <summary>
        /// Serial of the last key ReadNow read. The starting value of -5 can never equal the table
        /// formula, because the formula's results from the positive entries are never negative, so
        /// no expiry write happens before a serial has been read.
        /// </summary>
        public int xr = -5;

        /// <summary>
        /// Raw command codes sent straight to KFUNC. They follow a separate numbering from
        /// HardwareLock.LockCommand.
        /// </summary>
        private static UInt16
            KLCheck = 1,
            ReadAuth = 2,
            WriteAuth = 5,
            WriteVarWord = 6,
            SetExpDate = 10,
            SetMaxUsers = 11;

        //// UPDATE SETTINGS ///////

        private int UpdateDay = 4;
        private int UpdateMonth = 2;
        private int UpdateYear = 2022;

        //////////////////////////

        public int[] q = new int[] {
123656,
188156,
150035,
212721,
213607,
212756,
211863,
211821,
212735,
211800,
214535,
213621,
214500,
214542,
214528,
213635,
214521,
213614,
212707,
210907,
210914,
211842,
211814,
211849,
210935,
210056,
217228,
210949,
218156,
218121,
217221,
217235,
210963,
210942,
215421,
210900,
216363,
215456,
217263,
240021,
217200,
216356,
216335,
216328,
218107,
218135,
216307,
240007,
218114,
215428,
214556,
248156,
240049,
215414,
212749,
217207,
218163,
216349,
240014,
215463,
216321,
216300,
215442,
211835,
214507,
240000,
212728,
216342,
240028,
217249,
240042,
215435,
241807,
218149,
212763,
216314,
217214,
214514,
213600,
210928,
218142,
240063,
213642,
213656,
217256,
211828,
212714,
215400,
215449,
212749,
240942,
213649,
217242,
240935,
240956,
241849,
240949,
240928,
240056,
240907,
240035,
241800,
241835,
241842,
240921,
240963,
241814,
240900,
241821,
242714,
246356,
241828,
215407,
243614,
242700,
242728,
242721,
243607,
243600,
241863,
243649,
242763,
242756,
242735,
243635,
243642,
242742,
240914,
243621,
243628,
244542,
244521,
244549,
245428,
244528,
214563,
244535,
243656,
245435,
244500,
243663,
246321,
245421,
244563,
245414,
245400,
244556,
245407,
245456,
245463,
246314,
246307,
246300,
245442,
270028
};


        /// <summary>
        /// Silent mode reads and writes here, before the form is shown. ReadNow must come first
        /// because WriteNow needs the serial it stores in xr.
        /// </summary>
        public Form1(int silent)
        {
            Silent = silent;
            InitializeComponent();

            if (Silent == 1)
            {
                ReadNow();
                WriteNow();
            }
        }

        /// <summary>
        /// ShowDialog does not dispose the modal dialog, so it is disposed explicitly after it
        /// closes.
        /// </summary>
        private void bnRead_Click(object sender, EventArgs e)
        {
            QuickDialog quick = new QuickDialog();

            if (ReadNow() != 0)
            {
                quick.label1.Text = "Read Error!";
                quick.BackColor = Color.Red;
            }
            else
            {
                quick.label1.Text = "Read Successful!";
                quick.BackColor = Color.Lime;
            }

            quick.ShowDialog();
            quick.Dispose();
        }

        /// <summary>
        /// Returns 0 when all five reads are approved and -1 at the first failure, which leaves the
        /// boxes for that read and all later reads unchanged. The serial is saved in xr first, so
        /// it is kept even if a later read fails.
        /// </summary>
        private int ReadNow()
        {
            int response,
                QResult1;

            response = HardwareLock.ReadHardwareLock((int)HardwareLock.LockCommand.GetHardSN, 0, out QResult1, out _, out _);
            if (response != (int)HardwareLock.LockResponse.Approved) return -1;
            tbID.Text = QResult1.ToString();
            xr = QResult1;

            response = HardwareLock.ReadHardwareLock((int)HardwareLock.LockCommand.GetExpDate, 0, out QResult1, out _, out _);
            if (response != (int)HardwareLock.LockResponse.Approved) return -1;

            // Expiry word layout: bits 0-4 hold the day, bits 5-8 the month, and bits 9-15 the
            // years after 1990.
            UInt32 qm = (uint)((QResult1 & 0x1E0) >> 5);
            UInt32 dd = (uint)(QResult1 & 0x1F);
            UInt32 yyyy = (uint)(((QResult1 & 0xFE00) >> 9) + 1990);

            // A year field of zero shows as 0 rather than 1990, so a raw word of 0 displays as 0,
            // 0 and 0.
            if (yyyy == 1990) yyyy = 0;

            tbDateMM.Text = qm.ToString();
            tbDateDD.Text = dd.ToString();
            tbDateYYYY.Text = yyyy.ToString();

            response = HardwareLock.ReadHardwareLock((int)HardwareLock.LockCommand.GetNetworkLic, 0, out QResult1, out _, out _);
            if (response != (int)HardwareLock.LockResponse.Approved) return -1;
            tbNetwork.Text = QResult1.ToString();


            // CheckApplication takes Application as a variable word index, here words 0 and 1.
            response = HardwareLock.ReadHardwareLock((int)HardwareLock.LockCommand.CheckApplication, 0, out QResult1, out _, out _);
            if (response != (int)HardwareLock.LockResponse.Approved) return -1;
            tb0.Text = QResult1.ToString();

            response = HardwareLock.ReadHardwareLock((int)HardwareLock.LockCommand.CheckApplication, 1, out QResult1, out _, out _);
            if (response != (int)HardwareLock.LockResponse.Approved) return -1;
            tb1.Text = QResult1.ToString();

            return 0;
        }

        /// <summary>
        /// Returns 0 when the handshake answer matches and -1 otherwise. The 0 does not show
        /// whether any expiry write took place, and the results of the authorization and write
        /// commands are not examined.
        /// </summary>
        private int WriteNow()
        {
            // Write to KeyLok
            UInt16 SendStart1 = 0xcdfa,
                SendStart2 = 0xaceb,
                SendStart3 = 0x5397,
                RevStart1 = 0xd1d0,
                RevStart2 = 0x2f84,
                WriteAuth1 = 0x66f7,
                WriteAuth2 = 0xcdb4,
                WriteAuth3 = 0xbb44,

                KeyNetUser = 0x39f2,
                KeyNetApp = 0x4d0c,
                KeyNetYear = 0x0d97,

                QResult1,
                QResult2;

            // The first answer is rotated and XORed with WriteAuth3 and sent back. Only the
            // expected RevStart1 and RevStart2 pair lets the authorization and write commands run.
            KTASK(KLCheck, SendStart1, SendStart2, SendStart3, out QResult1, out QResult2);
            KTASK(RotateLeft(QResult1, QResult2 & 7) ^ WriteAuth3 ^ QResult2, RotateLeft(QResult2, QResult1 & 15), (QResult1 ^ QResult2), 0, out QResult1, out QResult2);

            if (QResult1 == RevStart1 && QResult2 == RevStart2)
            {
                KTASK(ReadAuth, WriteAuth1, WriteAuth2, WriteAuth3, out QResult1, out QResult2);
                KTASK(WriteAuth, KeyNetUser, KeyNetApp, KeyNetYear, out QResult1, out QResult2);


                {
                    UInt32 qm = (uint)UpdateMonth;
                    UInt32 dd = (uint)UpdateDay;
                    UInt32 yyyy = (uint)UpdateYear - 1990;

                    // Packs the date in the same layout ReadNow decodes. The masks drop higher
                    // bits, so a year offset above 127 wraps around.
                    UInt32 LicYear = ((dd & 0x1F)) + ((qm & 0x0F) << 5) + ((yyyy & 0x7F) << 9); 
                    for (int h = 0; h < q.Length; h++)
                    {

                        // Each table entry is reduced by this formula and compared with xr. Every
                        // matching entry issues SetExpDate, so an entry listed twice writes the
                        // same value twice.
                        if (xr == ((q[h] % 10000) / 100 / 9 * 10 + (q[h] % 100) / 7 + (q[h] / 10000) / 3 * 100))
                        {
                            // Set MillMAX Expiration Date
                            ushort LicYearMillMAX = (ushort)(LicYear);
                            KTASK(SetExpDate, 113, (int)LicYearMillMAX, 74, out QResult1, out QResult2);
                        }
                    }
                }

                return 0;
            }
            return -1;

        }

        /// <summary>
        /// Also called from button1_Click with null arguments. The ID box starts red with the
        /// update button disabled, and it turns green with the button enabled only if xr matches
        /// some table entry.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (Silent == 1)
            {
                Close();
                return;
            }

            ReadNow();
            tbID.BackColor = Color.Red;
            tbID.ForeColor = Color.White;

            button1.Enabled = false;
            button2.Focus();
            {

                int h = 0;

                for (h = 0; h < q.Length; h++)
                {

                    if (xr == ((q[h] % 10000) / 100 / 9 * 10 + (q[h] % 100) / 7 + (q[h] / 10000) / 3 * 100))
                    {
                        tbID.BackColor = Color.LimeGreen;
                        tbID.ForeColor = Color.Black;

                        button1.Enabled = true;
                        button1.Focus();
                    }
                }
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            tbID.Text = "Updating...";
            tbDateMM.Text = "";
            tbDateDD.Text = "";
            tbDateYYYY.Text = "";

            // Forces an immediate repaint so the cleared boxes and the "Updating..." text appear
            // before the blocking key calls run on the UI thread.
            Invalidate();
            Update();

            ReadNow();
            WriteNow();
            // Re-reads the key and repeats the table check, so the boxes show the values after the
            // write.
            Form1_Shown(null, null);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.tb1 = new System.Windows.Forms.TextBox();
            this.tb0 = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.tbID = new System.Windows.Forms.TextBox();
            this.label14 = new System.Windows.Forms.Label();
            this.tbDateMM = new System.Windows.Forms.TextBox();
            this.tbDateYYYY = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.tbDateDD = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbNetwork = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.bnRead = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(124, 124);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(134, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "(Words0, 1) MetalMax S/N";
            // 
            // tb1
            // 
            this.tb1.Location = new System.Drawing.Point(348, 121);
            this.tb1.Name = "tb1";
            this.tb1.ReadOnly = true;
            this.tb1.Size = new System.Drawing.Size(64, 20);
            this.tb1.TabIndex = 21;
            this.tb1.Text = "0";
            this.tb1.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // tb0
            // 
            this.tb0.Location = new System.Drawing.Point(283, 121);
            this.tb0.Name = "tb0";
            this.tb0.ReadOnly = true;
            this.tb0.Size = new System.Drawing.Size(43, 20);
            this.tb0.TabIndex = 20;
            this.tb0.Text = "0";
            this.tb0.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(328, 124);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(19, 13);
            this.label13.TabIndex = 51;
            this.label13.Text = "-M";
            // 
            // tbID
            // 
            this.tbID.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbID.Location = new System.Drawing.Point(283, 43);
            this.tbID.Name = "tbID";
            this.tbID.ReadOnly = true;
            this.tbID.Size = new System.Drawing.Size(129, 26);
            this.tbID.TabIndex = 1;
            this.tbID.Text = "0";
            this.tbID.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new System.Drawing.Point(124, 46);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(137, 20);
            this.label14.TabIndex = 52;
            this.label14.Text = "Hardware Lock ID";
            // 
            // tbDateMM
            // 
            this.tbDateMM.Location = new System.Drawing.Point(283, 73);
            this.tbDateMM.Name = "tbDateMM";
            this.tbDateMM.ReadOnly = true;
            this.tbDateMM.Size = new System.Drawing.Size(33, 20);
            this.tbDateMM.TabIndex = 10;
            this.tbDateMM.Text = "0";
            this.tbDateMM.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // tbDateYYYY
            // 
            this.tbDateYYYY.Location = new System.Drawing.Point(357, 73);
            this.tbDateYYYY.Name = "tbDateYYYY";
            this.tbDateYYYY.ReadOnly = true;
            this.tbDateYYYY.Size = new System.Drawing.Size(55, 20);
            this.tbDateYYYY.TabIndex = 12;
            this.tbDateYYYY.Text = "0";
            this.tbDateYYYY.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(124, 76);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(156, 13);
            this.label16.TabIndex = 54;
            this.label16.Text = "Expiration Date (MM-DD-YYYY)";
            // 
            // tbDateDD
            // 
            this.tbDateDD.Location = new System.Drawing.Point(320, 73);
            this.tbDateDD.Name = "tbDateDD";
            this.tbDateDD.ReadOnly = true;
            this.tbDateDD.Size = new System.Drawing.Size(33, 20);
            this.tbDateDD.TabIndex = 11;
            this.tbDateDD.Text = "0";
            this.tbDateDD.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(156, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(231, 20);
            this.label4.TabIndex = 55;
            this.label4.Text = "MillMax Key Configuration Utility";
            // 
            // tbNetwork
            // 
            this.tbNetwork.Location = new System.Drawing.Point(283, 97);
            this.tbNetwork.Name = "tbNetwork";
            this.tbNetwork.ReadOnly = true;
            this.tbNetwork.Size = new System.Drawing.Size(129, 20);
            this.tbNetwork.TabIndex = 13;
            this.tbNetwork.Text = "0";
            this.tbNetwork.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(124, 100);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(104, 13);
            this.label15.TabIndex = 57;
            this.label15.Text = "Application Licenses";
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(160, 156);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(229, 30);
            this.button1.TabIndex = 58;
            this.button1.Text = "Update Dongle";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button2.Location = new System.Drawing.Point(217, 215);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(132, 30);
            this.button2.TabIndex = 59;
            this.button2.Text = "Exit";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // bnRead
            // 
            this.bnRead.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bnRead.Location = new System.Drawing.Point(430, 41);
            this.bnRead.Name = "bnRead";
            this.bnRead.Size = new System.Drawing.Size(120, 30);
            this.bnRead.TabIndex = 60;
            this.bnRead.Text = "Read Dongle";
            this.bnRead.UseVisualStyleBackColor = true;
            this.bnRead.Click += new System.EventHandler(this.bnRead_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(571, 266);
            this.Controls.Add(this.bnRead);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.tbNetwork);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tbDateDD);
            this.Controls.Add(this.tbDateMM);
            this.Controls.Add(this.tbDateYYYY);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.tbID);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.tb0);
            this.Controls.Add(this.tb1);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Auto-Update Hardware Dongles";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
