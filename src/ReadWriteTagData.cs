/*
 * Runs a fixed console sequence against one networked RFID reader: it reads a tag's passwords,
 * EPC, TID and user words, rewrites four of those fields, reads them back, and then writes the
 * starting values again. Main creates the shared static RFIDReader and then calls the four steps
 * in that order; every step uses that reader. The read steps select the tag by its 96-bit EPC,
 * while the write steps select it by TID. The read steps store the TID as hex strings in the
 * shared TAG_ID array, so a write step depends on a read having filled it first. Errors in the
 * read steps are logged inside them, but a write step has no catch, so its exceptions reach Main,
 * which logs them and skips the remaining steps.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using RFID.Reader;

namespace ReadWriteTagData.ReadWriteTagData
{
    internal class ReadWriteTagData
    {
        const string DEFAULT_READER_IP_ADDRESS = "192.168.1.120";
        /// <summary>
        /// Main assigns this int constant to a ushort, which compiles only because 5000 fits in 16
        /// bits; a value above 65535 would be rejected.
        /// </summary>
        const int PORT_NUMBER = 5000;
        const int maxResponseSize = 1000;
        /// <summary>
        /// Starting values of both passwords: UpdateSelectedTagFields writes each of them plus one,
        /// and ResetTagData writes them back unchanged.
        /// </summary>
        const int TAG_ACCESS_PASSWORD = 0;
        const int TAG_KILL_PASSWORD = 0;

        /// <summary>
        /// Stays null until Main constructs it; every step method dereferences it without a check,
        /// so none of them can run before Main sets it.
        /// </summary>
        private static RFIDReader reader = null;

        /// <summary>
        /// Twelve hex bytes (96 bits, matching maskLength) of the EPC that ReadTagData selects on
        /// and that ResetTagData writes back; each entry must parse as a single hex byte.
        /// </summary>
        private static string[] TAG_EPC = new string[] { "66", "66", "66", "66", "66", "66", "66", "66", "66", "66", "66", "66" };
        /// <summary>
        /// Six slots, one per TID word, filled by the TID branch of either read step; the write
        /// steps parse them back as 16-bit hex to build their 12-byte mask, so the array must hold
        /// at least the six words read from bank 2.
        /// </summary>
        private static string[] TAG_ID = new string[] { "", "", "", "", "", "" };
        public ReadWriteTagData()
        {
        }
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Change the Reader's IP address to your Reader's IP Address
                string ipAddress = DEFAULT_READER_IP_ADDRESS;
                ushort portnumber = PORT_NUMBER;
                Console.WriteLine("Setting up ReaderComm instance on IP address " + ipAddress + "\n\n\n");
                Console.WriteLine("Read and Write Tags Test\n///////////////////////////////////////////////////////////////\n");
                // Now instantiate the RFID Reader Object(this will handle all the command
                // and response dialog between the host and the Reader

                reader = new RFIDReader(ipAddress, portnumber);
                // ReadTagData must come first because it fills TAG_ID, which
                // UpdateSelectedTagFields needs to select the tag.
                ReadTagData();
                UpdateSelectedTagFields();
                // as a test, read the new data we've just written
                ReadUpdatedTagData();
                // ResetTagData uses the TAG_ID that ReadUpdatedTagData refreshed, so that read
                // must come before it.
                ResetTagData();
            }
            catch (Exception exc)
            {
                // Records the exception in the Visual Basic runtime error state, logs it, and
                // clears that state again; the remaining steps are skipped.
                ProjectData.SetProjectError(exc);
                Console.WriteLine("Main: " + exc.ToString());
                ProjectData.ClearProjectError();
            }
        }


        /// <summary>
        /// Performs five masked reads in turn, one per entry of the parallel arrays below, and
        /// prints each result; the TID read also saves the tag ID into TAG_ID for the write steps.
        /// </summary>
        private static void ReadTagData()
        {
            try
            {
                // The three arrays are indexed together by count: entries 0 and 1 both read bank
                // 0, two words each, at word 0 (kill password) and word 2 (access password); the
                // EPC bank is read as 8 words from address 0.
                byte[] memBank = new byte[] { 0, 0, 1, 2, 3 }; // 0 = reserved, 1 = epc, 2 = tid, 3 = user
                ushort[] length = new ushort[] { 2, 2, 8, 6, 8 }; // Tag length to read from each bank
                ushort[] address = new ushort[] { 0, 2, 0, 0, 0 };  // Start address of each bank
                // Together with maskPointer and maskLength, this selects the tag by the 96-bit EPC held
                // in maskData.
                byte maskBank = 1;
                // The pointer is in bits, so 32 starts the comparison at EPC bank word 2; 96 bits
                // covers words 2 to 7 and equals the 12 bytes of maskData.
                ushort maskPointer = 32;
                ushort maskLength = 96;
                byte[] maskData = new byte[12];   // tag epc
                // Clamps the copy to 12 bytes, so extra TAG_EPC entries are ignored, and a shorter
                // array leaves the remaining mask bytes at zero.
                int max = TAG_EPC.Length;
                if (max > maskData.Length)
                    max = maskData.Length;
                for (int i = 0; i < max; i++)
                    maskData[i] = byte.Parse(TAG_EPC[i], System.Globalization.NumberStyles.HexNumber);
                for (int count = 0; count < memBank.Length; count++)
                {
                    byte tagCount = 0;
                    // 100 words is more than the longest read here, which is 8 words.
                    ushort[] OUTDATA = new ushort[100];
                    byte selectedMemBank = memBank[count];
                    ushort lengthToRead = length[count];
                    string sWordData = "";
                    uint timeOut = 0;
                    bool bAllBanks = true;
                    selectedMemBank = memBank[count];
                    if (!bAllBanks)
                        return;
                    // Fills OUTDATA with lengthToRead words from the selected bank and sets
                    // tagCount; on failure, tagCount is what gets printed as the error code.
                    RFIDStatus readTagDataStatus = reader.ReadTagData(timeOut, maskBank, maskPointer, maskLength, maskData, selectedMemBank, address[count], lengthToRead, ref OUTDATA, out tagCount);
                    if (readTagDataStatus == RFIDStatus.OPERATION_SUCCESS)
                    {
                        // The switch follows the array position, not the bank number, so the
                        // arrays and the cases must be reordered together.
                        switch (count)
                        {
                            case 0:
                                {
                                    // The two words are joined high word first into 32 bits, e.g.
                                    // 0x1234 and 0x5678 give 0x12345678 and print "12345678"; Hex
                                    // adds no leading zeros, so words 0 and 1 print "1".
                                    sWordData = Microsoft.VisualBasic.Conversion.Hex(((uint)OUTDATA[0] << 16) | OUTDATA[1]);
                                    Console.WriteLine("Kill Password: " + sWordData);
                                    break;
                                }

                            case 1:
                                {
                                    sWordData = Microsoft.VisualBasic.Conversion.Hex(((uint)OUTDATA[0] << 16) | OUTDATA[1]);
                                    Console.WriteLine("Access Password: " + sWordData);
                                    break;
                                }

                            case 2:
                                {
                                    string sEPCData = "";
                                    // Starting at index 2 skips the first two of the eight words
                                    // read, so the printout shows words 2 to 7, the same six words
                                    // the mask compares.
                                    for (int ctr = 2; ctr < length[count]; ctr++)
                                    {
                                        string sCtrEPCData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sEPCData = sEPCData + sCtrEPCData + " ";
                                    }
                                    Console.WriteLine("EPC: " + sEPCData);

                                    break;
                                }

                            case 3:
                                {
                                    string sTIDData = "";
                                    for (int ctr = 0; ctr < length[count]; ctr++)
                                    {
                                        string sCtrTIDData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sTIDData = sTIDData + sCtrTIDData + " ";
                                        // Words are stored without padding, e.g. 0x00AB becomes
                                        // "AB"; the write steps parse these back with
                                        // Convert.ToUInt16(…, 16), which restores 0x00AB.
                                        TAG_ID[ctr] = sCtrTIDData;
                                    }
                                    Console.WriteLine("Tag ID: " + sTIDData);

                                    break;
                                }

                            case 4:
                                {
                                    string sUserData = " ";
                                    for (int ctr = 0; ctr < length[count]; ctr++)
                                    {
                                        string sCtrUserData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sUserData = sUserData + sCtrUserData + " ";
                                    }
                                    Console.WriteLine("User Data: " + sUserData);

                                    break;
                                }
                        }
                    }
                    else
                    {
                        // tagCount is reused here as the error code returned by the failed read.
                        Console.WriteLine("Read Tag Data (" + selectedMemBank.ToString() + ") failed. Error code: " + tagCount.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception ends the remaining bank reads of this step only; Main continues
                // with the next step.
                ProjectData.SetProjectError(exc);
                Console.WriteLine("Read Tag Data: " + exc.Message);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Repeats the five reads of ReadTagData, but selects the tag by the EPC that
        /// UpdateSelectedTagFields wrote, and overwrites TAG_ID with the TID it reads.
        /// </summary>
        private static void ReadUpdatedTagData()
        {
            try
            {
                byte[] memBank = new byte[] { 0, 0, 1, 2, 3 };// 0 = reserved, 1 = epc, 2 = tid, 3 = user
                ushort[] length = new ushort[] { 2, 2, 8, 6, 8 };// Tag length to read from each bank
                ushort[] address = new ushort[] { 0, 2, 0, 0, 0 }; // Start address of each bank
                byte maskBank = 1;
                ushort maskPointer = 32;
                ushort maskLength = 96;
                byte[] maskData = new byte[12]; // tag epc
                // The final two bytes 55 match the last EPC word "5555" written by
                // UpdateSelectedTagFields, so if that write changes, this mask must change with
                // it.
                string[] UPDATED_TAG_EPC = new string[] { "66", "66", "66", "66", "66", "66", "66", "66", "66", "66", "55", "55" };

                int max = UPDATED_TAG_EPC.Length;
                if (max > maskData.Length)
                    max = maskData.Length;
                for (int i = 0; i < max; i++)
                    maskData[i] = byte.Parse(UPDATED_TAG_EPC[i], System.Globalization.NumberStyles.HexNumber);
                for (int count = 0; count < memBank.Length; count++)
                {
                    byte tagCount = 0; // out
                    ushort[] OUTDATA = new ushort[100]; //out
                    byte selectedMemBank = memBank[count];
                    ushort lengthToRead = length[count];
                    string sWordData = "";
                    uint timeOut = 0;
                    bool bAllBanks = true;
                    selectedMemBank = memBank[count];
                    if (!bAllBanks)
                        return;
                    // If the EPC write did not take effect, this mask matches no tag and each bank
                    // reports a failure.
                    RFIDStatus readTagDataStatus = reader.ReadTagData(timeOut, maskBank, maskPointer, maskLength, maskData, selectedMemBank, address[count], lengthToRead, ref OUTDATA, out tagCount);
                    if (readTagDataStatus == RFIDStatus.OPERATION_SUCCESS)
                    {
                        switch (count)
                        {
                            case 0:
                                {
                                    sWordData = Microsoft.VisualBasic.Conversion.Hex(((uint)OUTDATA[0] << 16) | OUTDATA[1]);
                                    Console.WriteLine("Kill Password: " + sWordData);
                                    break;
                                }

                            case 1:
                                {
                                    sWordData = Microsoft.VisualBasic.Conversion.Hex(((uint)OUTDATA[0] << 16) | OUTDATA[1]);
                                    Console.WriteLine("Access Password: " + sWordData);
                                    break;
                                }

                            case 2:
                                {
                                    string sEPCData = "";
                                    for (int ctr = 2; ctr < length[count]; ctr++)
                                    {
                                        string sCtrEPCData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sEPCData = sEPCData + sCtrEPCData + " ";
                                    }
                                    Console.WriteLine("EPC: " + sEPCData);

                                    break;
                                }

                            case 3:
                                {
                                    string sTIDData = "";
                                    for (int ctr = 0; ctr < length[count]; ctr++)
                                    {
                                        string sCtrTIDData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sTIDData = sTIDData + sCtrTIDData + " ";
                                        // Refreshes TAG_ID so that ResetTagData selects by the TID
                                        // read from the updated tag.
                                        TAG_ID[ctr] = sCtrTIDData;
                                    }
                                    Console.WriteLine("Tag ID: " + sTIDData);

                                    break;
                                }

                            case 4:
                                {
                                    string sUserData = " ";
                                    for (int ctr = 0; ctr < length[count]; ctr++)
                                    {
                                        string sCtrUserData = Microsoft.VisualBasic.Conversion.Hex(OUTDATA[ctr]);
                                        sUserData = sUserData + sCtrUserData + " ";
                                    }
                                    Console.WriteLine("User Data: " + sUserData);

                                    break;
                                }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Read Tag Data (" + selectedMemBank.ToString() + ") failed. Error code: " + tagCount.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                ProjectData.SetProjectError(exc);
                Console.WriteLine("Read Tag Data: " + exc.Message);
                ProjectData.ClearProjectError();
            }
        }
        // update 4 tag fields
        private static bool UpdateSelectedTagFields()
        {
            // Writes new kill and access passwords, a new EPC and new user data, one field per
            // loop pass, always selecting the tag by TID.
            bool functionReturnValue = true;
            // Selecting on the first 96 bits of the TID bank (bank 2 from bit 0) means the
            // selection still matches after the EPC is rewritten partway through this same loop.
            byte maskBank = 2;
            ushort maskPointer = 0;

            ushort maskLength = 96; // maskbit   length

            byte[] maskData = new byte[12];

            byte tagCount = 0; // out

            uint timeOut = 0;

            // Access password is the 32-bit unsigned integer
            uint accesspw = TAG_ACCESS_PASSWORD;

            // kill password is the 32-bit unsigned integer
            uint killpw = TAG_KILL_PASSWORD;

            // Convert entered Tag ID Value into an array of bytes
            int iLastTagIDWord = maskLength / 16 - 1;
            // With maskLength 96, the loop covers words 0 to 5 (96/16 - 1 = 5) and stores each
            // word high byte first, e.g. "1234" becomes 0x12, 0x34; TAG_ID must already hold hex
            // words, and any parse exception propagates to Main.
            for (int idx = 0; idx <= iLastTagIDWord; idx++)
            {
                ushort tagIDWord = Convert.ToUInt16(TAG_ID[idx], 16);
                maskData[idx * 2] = (byte)((tagIDWord >> 8) & 0xFF);
                maskData[idx * 2 + 1] = (byte)(tagIDWord & 0xFF);
            }

            // Array of strings containing titles of data to be updated so we can loop through below
            string[] title = new string[] { "Kill Password", "Access Password", "EPC Data", "User Data" };

            // Memory bank of each field
            byte[] MemBank = { 0, 0, 1, 3 };

            // the length, in words, of data we are writing to each bank
            ushort[] length = { 2, 2, 6, 8 };

            // the address of data we are writing to each bank
            ushort[] address = { 0, 2, 2, 0 };

            // Reset Output Data
            ushort[] dataToWrite = new ushort[8];
            // A single retry counter is shared by all four fields and never reset.
            int wErr = 0;
            int lastDataIdx = MemBank.Length - 1;
            // The four-entry arrays above are indexed by nIdx: reserved words 0–1, reserved words
            // 2–3, EPC words 2–7, and user words 0–7.
            for (int nIdx = 0; nIdx <= lastDataIdx; nIdx++)
            {
                functionReturnValue = true;
                byte bankToWrite = MemBank[nIdx];
                ushort writeOffset = address[nIdx];
                ushort numOfWordsToWrite = length[nIdx];
                switch (nIdx)
                {
                    case 0:
                        {
                            // kill password is 32 bits therefore the new value is 2 words and will fit in a memory location of two words (half of the 4 words/8 bytes/64bits of RESERVED memory bank)
                            killpw = killpw + 1;
                            // killpw is 0 + 1 = 1, so lwd 0 writes (1 >> 16) & 0xFFFF = 0x0000 and
                            // lwd 1 writes 0x0001, high word first.
                            for (int lwd = 0; lwd <= 1; lwd++)
                                dataToWrite[lwd] = (ushort)((killpw >> (1 - lwd) * 16) & 0xFFFFU);
                            break;
                        }

                    case 1:
                        {
                            // access password is 32 bits therefore the new value is 2 words and will fit in a memory location of two words (half of the 4 words/8 bytes/64bits of RESERVED memory bank)
                            accesspw = accesspw + 1;
                            // Same split for the access password: 1 becomes words 0x0000 and
                            // 0x0001 in reserved words 2 and 3.
                            for (int lwd = 0; lwd <= 1; lwd++) // just loop twice
                                dataToWrite[lwd] = (ushort)((accesspw >> (1 - lwd) * 16) & 0xFFFFU);
                            break;
                        }

                    case 2:
                        {
                            // Six words written from EPC word 2; the last one, 5555, is what
                            // ReadUpdatedTagData expects in its mask.
                            string[] sEPChex = new string[] { "6666", "6666", "6666", "6666", "6666", "5555" };
                            int lastUIDX = numOfWordsToWrite - 1;
                            for (int uidx = 0; uidx <= lastUIDX; uidx++)
                            {
                                ushort ushortEPC = Convert.ToUInt16(sEPChex[uidx], 16);
                                dataToWrite[uidx] = ushortEPC;
                            }

                            break;
                        }

                    case 3:
                        {
                            // Eight user words ending in 0006; ResetTagData writes the same words
                            // ending in 0004 instead.
                            string[] sWordData = new string[] { "0000", "0000", "0000", "0000", "0000", "0000", "0000", "0006" };
                            int lastUIDX = numOfWordsToWrite - 1;
                            for (int uidx = 0; uidx <= lastUIDX; uidx++)
                            {
                                ushort ushortUserData = Convert.ToUInt16(sWordData[uidx], 16);
                                dataToWrite[uidx] = ushortUserData;
                            }

                            break;
                        }
                }

                // dataToWrite is shared across fields, and only its first numOfWordsToWrite
                // entries are refreshed for each field before this call.
                var error = reader.WriteTagData(timeOut, maskBank, maskPointer, maskLength, maskData, bankToWrite, writeOffset, numOfWordsToWrite, dataToWrite, out tagCount);
                // A tagCount of 1 or 3 repeats the same field: decrementing nIdx cancels the loop
                // increment. wErr values 0 and 1 pass the test, so at most two retries happen in
                // the whole method; any other tagCount moves on.
                if ((tagCount == 3 || tagCount == 1) && wErr <= 1)
                {
                    Console.WriteLine("Error updating data retrying ... ");
                    nIdx = nIdx - 1;
                    wErr = wErr + 1;
                }
            }

            Console.WriteLine("\nTag data written ...\n\n");
            return functionReturnValue;
        }

        // reset 4 tag fields
        private static bool ResetTagData()
        {
            // Writes the starting values back to the same four fields: both passwords from the
            // constants, the EPC from TAG_EPC, and user data ending in 0004.
            bool functionReturnValue = true;
            // Selects by TID, as the update step does, so rewriting the EPC in this loop does not
            // lose the tag.
            byte maskBank = 2;
            ushort maskPointer = 0;

            ushort maskLength = 96; // maskbit   length

            byte[] maskData = new byte[12];

            byte tagCount = 0; // out

            uint timeOut = 0;

            // Access password is the 32-bit unsigned integer
            uint accesspw = TAG_ACCESS_PASSWORD;

            // kill password is the 32-bit unsigned integer
            uint killpw = TAG_KILL_PASSWORD;

            // Convert entered Tag ID Value into an array of bytes
            int iLastTagIDWord = maskLength / 16 - 1;
            for (int idx = 0; idx <= iLastTagIDWord; idx++)
            {
                // Uses the TID as last read by ReadUpdatedTagData.
                ushort tagIDWord = Convert.ToUInt16(TAG_ID[idx], 16);
                maskData[idx * 2] = (byte)((tagIDWord >> 8) & 0xFF);
                maskData[idx * 2 + 1] = (byte)(tagIDWord & 0xFF);
            }

            // Array of strings containing titles of data to be updated so we can loop through below
            string[] title = new string[] { "Kill Password", "Access Password", "EPC Data", "User Data" };

            // Memory bank of each field
            byte[] MemBank = { 0, 0, 1, 3 };

            // the length, in words, of data we are writing to each bank
            ushort[] length = { 2, 2, 6, 8 };

            // the address of data we are writing to each bank
            ushort[] address = { 0, 2, 2, 0 };

            // Reset Output Data
            ushort[] dataToWrite = new ushort[8];
            int wErr = 0;
            int lastDataIdx = MemBank.Length - 1;
            for (int nIdx = 0; nIdx <= lastDataIdx; nIdx++)
            {
                functionReturnValue = true;
                byte bankToWrite = MemBank[nIdx];
                ushort writeOffset = address[nIdx];
                ushort numOfWordsToWrite = length[nIdx];
                switch (nIdx)
                {
                    // killpw keeps its starting value here, so with 0 both written words are
                    // 0x0000.
                    case 0:
                        {
                            // kill password is 32 bits therefore the new value is 2 words and will fit in a memory location of two words (half of the 4 words/8 bytes/64bits of RESERVED memory bank)
                            for (int lwd = 0; lwd <= 1; lwd++)
                                dataToWrite[lwd] = (ushort)((killpw >> (1 - lwd) * 16) & 0xFFFFU);
                            break;
                        }

                    case 1:
                        {
                            // access password is 32 bits therefore the new value is 2 words and will fit in a memory location of two words (half of the 4 words/8 bytes/64bits of RESERVED memory bank)
                            for (int lwd = 0; lwd <= 1; lwd++)
                                dataToWrite[lwd] = (ushort)((accesspw >> (1 - lwd) * 16) & 0xFFFFU);
                            break;
                        }

                    case 2:
                        {
                            // Joins byte pairs into 16-bit hex words, e.g. "66" + "66" = "6666",
                            // which parses to 0x6666; the six words restore the EPC that
                            // ReadTagData selects on.
                            string[] TAG_EPCHex = new string[] { TAG_EPC[0] + TAG_EPC[1], TAG_EPC[2] + TAG_EPC[3], TAG_EPC[4] + TAG_EPC[5], TAG_EPC[6] + TAG_EPC[7], TAG_EPC[8] + TAG_EPC[9], TAG_EPC[10] + TAG_EPC[11] };
                            int lastUIDX = numOfWordsToWrite - 1;
                            for (int uidx = 0; uidx <= lastUIDX; uidx++)
                            {
                                ushort ushortEPC = Convert.ToUInt16(TAG_EPCHex[uidx], 16);
                                dataToWrite[uidx] = ushortEPC;
                            }

                            break;
                        }

                    case 3:
                        {
                            // Only the last word differs from the update step's user data: 0004
                            // here versus 0006 there.
                            string[] sWordData = new string[] { "0000", "0000", "0000", "0000", "0000", "0000", "0000", "0004" };
                            int lastUIDX = numOfWordsToWrite - 1;
                            for (int uidx = 0; uidx <= lastUIDX; uidx++)
                            {
                                ushort ushortUserData = Convert.ToUInt16(sWordData[uidx], 16);
                                dataToWrite[uidx] = ushortUserData;
                            }

                            break;
                        }
                }

                // Same retry rule as in UpdateSelectedTagFields: tagCount 1 or 3 repeats the
                // field, at most twice in total.
                var error = reader.WriteTagData(timeOut, maskBank, maskPointer, maskLength, maskData, bankToWrite, writeOffset, numOfWordsToWrite, dataToWrite, out tagCount);
                if ((tagCount == 3 || tagCount == 1) && wErr <= 1)
                {
                    Console.WriteLine("Error updating data retrying ... ");
                    nIdx = nIdx - 1;
                    wErr = wErr + 1;
                }
            }

            Console.WriteLine("\nTag data Reset ... \n ");
            return functionReturnValue;
        }

    }
}
