/*
 * Reads values from a hardware key through one native entry point. ReadHardwareLock performs a
 * fixed handshake and a read authorization. It then dispatches on a LockCommand value to one or
 * more native reads and returns a LockResponse as an int, with up to three values through out
 * parameters. KTASK splits each native result into two 16-bit words, and RotateLeft supplies the
 * bit mixing for the handshake.
 */
using System;
using System.Runtime.InteropServices;

namespace ProgramKeys
{
    public class HardwareLock
    {
        /// <summary>
        /// Caller-facing request codes that the switch in ReadHardwareLock translates into the
        /// native codes declared at the end of the class.
        /// </summary>
        public enum LockCommand
        {
            CheckAttached = 1,
            CheckApplication = 2,
            CheckMetalMAX = 3,
            CheckDemo = 4,
            GetSN = 5,
            Initialize = 6,
            GetHardSN = 7,
            GetExpDate = 8,
            GetNetworkLic = 9
        }

        public enum LockResponse
        {
            NoneFound = 0,
            Approved = 1,
            Demo = 2,
            Expired = 3,
            Rejected = 4
        }

        /// <summary>
        /// Bit flags that Initialize tests against variable word 2. Harmonizer2 is 0, and an
        /// Application of 0 skips the test entirely.
        /// </summary>
        public enum LockApplication
        {
            Harmonizer2 = 0,
            Harmonizer3 = 1,
            MilSim = 2,
            PCScope = 4,
            TXF = 8,
            ProAcc = 16,
            SPA = 32,
            SpinScope = 64,
            DataCollector = 128,
            SBIR = 256,
            Rentero = 512,
            Resonance = 1024
        }

        [DllImport("KL2DLL32.DLL", CharSet = CharSet.Auto, EntryPoint = "KFUNC")]
        private static extern uint KFUNC(int Command, int Arg1, int Arg2, int Arg3);

        /// <summary>
        /// Returns NoneFound on a handshake mismatch or any exception, and Rejected for an unknown
        /// command or a failed application test. Every out value starts at 0 and is set only where
        /// a case fills it.
        /// </summary>
        public static int ReadHardwareLock(int Command, int Application, out int Return1, out int Return2, out int Return3)
        {
            UInt16
                SendStart1 = 0xcdfa,
                SendStart2 = 0xaceb,
                SendStart3 = 0x5397,
                RevStart1 = 0xd1d0,
                RevStart2 = 0x2f84,
                ReadAuth1 = 0x66f7,
                ReadAuth2 = 0xcdb4,
                ReadAuth3 = 0xbb44,
                QResult1,
                QResult2;

            Return1 = 0;
            Return2 = 0;
            Return3 = 0;

            // Because the seed is fixed, the three extra arguments sent with read commands are
            // identical on every call.
            Random QRandom = new Random(337);
            int MyRandom1 = (int)(QRandom.NextDouble() * 32767);
            int MyRandom2 = (int)(QRandom.NextDouble() * 32767);
            int MyRandom3 = (int)(QRandom.NextDouble() * 32767);

            try
            {
                // The answer is rotated and XORed with ReadAuth3 and sent back. Only the expected
                // RevStart1 and RevStart2 pair lets any command run.
                KTASK(KLCheck, SendStart1, SendStart2, SendStart3, out QResult1, out QResult2);
                KTASK(RotateLeft(QResult1, QResult2 & 7) ^ ReadAuth3 ^ QResult2, RotateLeft(QResult2, QResult1 & 15), (QResult1 ^ QResult2), 0, out QResult1, out QResult2);


                if (QResult1 == RevStart1 && QResult2 == RevStart2)
                {
                    KTASK(ReadAuth, ReadAuth1, ReadAuth2, ReadAuth3, out QResult1, out QResult2);
                    switch (Command)
                    {
                        case (int)LockCommand.CheckAttached:
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.CheckApplication:
                            // Here Application is a variable word index, not a flag. The word's
                            // two halves come back in Return1 and Return2.
                            KTASK(GetVarWord, Application, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            Return1 = QResult1;
                            Return2 = QResult2;
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.CheckMetalMAX:
                            // Reads variable word 2, the same word Initialize uses as an
                            // application mask, and approves when its low half exceeds 1.
                            KTASK(GetVarWord, (int)LockApplication.MilSim, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            if (QResult1 > 1) return (int)LockResponse.Approved;
                            return (int)LockResponse.Rejected;

                        case (int)LockCommand.CheckDemo:
                            KTASK(CkLeaseDate, MyRandom1, MyRandom2, MyRandom3, out QResult1, out QResult2);
                            // The high half is read as signed. A value of -4 means Approved, a
                            // positive value is returned in Return1 with Demo, and zero or any
                            // other negative value means Expired.
                            short q = (short)QResult2;
                            if (q != -4)
                            {
                                if (q > 0)
                                {
                                    Return1 = q;
                                    return (int)LockResponse.Demo;
                                }
                                else return (int)LockResponse.Expired;
                            }
                            else return (int)LockResponse.Approved;

                        case (int)LockCommand.GetSN:
                            KTASK(GetVarWord, 0, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            Return1 = QResult1;
                            KTASK(GetVarWord, 1, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            Return2 = QResult1;
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.GetHardSN:
                            KTASK(GetSN, MyRandom1, MyRandom2, MyRandom3, out QResult1, out QResult2);
                            Return1 = QResult1;
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.GetNetworkLic:
                            KTASK(GetMaxUsers, MyRandom1, MyRandom2, MyRandom3, out QResult1, out QResult2);
                            Return1 = QResult1;
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.GetExpDate:
                            KTASK(GetExpDate, MyRandom1, MyRandom2, MyRandom3, out QResult1, out QResult2);
                            Return1 = QResult1;
                            return (int)LockResponse.Approved;

                        case (int)LockCommand.Initialize:
                            // A nonzero Application must share a bit with variable word 2. For
                            // example, TXF (8) passes against 12 but fails against 4.
                            if (Application != 0) //Check Application Authorization
                            {
                                KTASK(GetVarWord, 2, MyRandom1, MyRandom2, out QResult1, out QResult2); //Get apps
                                if ((QResult1 & Application) == 0) return (int)LockResponse.Rejected; //Return rejected if app is not in apps
                            }

                            KTASK(GetVarWord, 0, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            Return1 = QResult1;

                            KTASK(GetVarWord, 1, MyRandom1, MyRandom2, out QResult1, out QResult2);
                            Return2 = QResult1;

                            // Uses the same lease rule as CheckDemo, but a positive value goes to
                            // Return3 because Return1 and Return2 already hold words 0 and 1.
                            KTASK(CkLeaseDate, MyRandom1, MyRandom2, MyRandom3, out QResult1, out QResult2);

                            q = (short)QResult2;
                            if (q != -4)
                            {
                                if (q > 0)
                                {
                                    Return3 = q;
                                    return (int)LockResponse.Demo;
                                }
                                else return (int)LockResponse.Expired;
                            }
                            else return (int)LockResponse.Approved;

                        default:
                            return (int)LockResponse.Rejected;
                    }
                }
                else return (int)LockResponse.NoneFound;
            }
            catch { }

            // Reached when the catch swallows an exception, such as the native library failing to
            // load.
            return (int)LockResponse.NoneFound;
        }

        public static void KTASK(int Command, int Arg2, int Arg3, int Arg4, out UInt16 Return1, out UInt16 Return2)
        {
            UInt32 arg = KFUNC(Command, Arg2, Arg3, Arg4);

            Return1 = (UInt16)(arg & 0xffff);
            Return2 = (UInt16)(arg >> 16);
        }
        /// <summary>
        /// Handshake callers keep the count within range by masking it, as in QResult1 &amp; 15.
        /// </summary>
        private static UInt16 RotateLeft(UInt16 Target, int Counts)
        {
            Int32 Temp32 = (Int32)Target << Counts;

            return (UInt16)((Temp32 & 0xffff) | (Temp32 >> 16));
        }

        /// <summary>
        /// Native codes sent to KFUNC. They differ from LockCommand: for example,
        /// LockCommand.GetHardSN (7) uses native GetSN (3).
        /// </summary>
        private static UInt16
            KLCheck = 1,
            ReadAuth = 2,
            GetSN = 3,
            GetVarWord = 4,
            GetExpDate = 8,
            CkLeaseDate = 9,
            GetMaxUsers = 12;
    }

}
