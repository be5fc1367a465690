// Stand-in for the network RFID reader's library and the reader together: it opens no connection.
// The one tag in the reader's field is the text file that the environment variable RFID_TAG names:
// one line a memory bank, in bank order (0 reserved, 1 EPC, 2 TID, 3 user), each line that bank's
// 16-bit words in hex, separated by spaces. Writes are saved back to that file in the same format.
using System;
using System.IO;
using System.Linq;

namespace RFID.Reader
{
    public enum RFIDStatus
    {
        OPERATION_SUCCESS,
        NO_TAG_SELECTED
    }

    public class RFIDReader
    {
        private readonly string tagFile;
        private readonly ushort[][] banks;

        public RFIDReader(string ipAddress, ushort port)
        {
            tagFile = Environment.GetEnvironmentVariable("RFID_TAG");
            banks = File.ReadAllLines(tagFile)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => Convert.ToUInt16(word, 16)).ToArray())
                .ToArray();
        }

        /// <summary>
        /// Copies length words from word address of memBank into data, when the tag is selected:
        /// the maskLength bits of bank maskBank from bit maskPointer on equal the bits of maskData.
        /// </summary>
        public RFIDStatus ReadTagData(uint timeOut, byte maskBank, ushort maskPointer, ushort maskLength, byte[] maskData, byte memBank, ushort address, ushort length, ref ushort[] data, out byte tagCount)
        {
            if (!Selected(maskBank, maskPointer, maskLength, maskData))
            {
                tagCount = 1;
                return RFIDStatus.NO_TAG_SELECTED;
            }
            Array.Copy(banks[memBank], address, data, 0, length);
            tagCount = 0;
            return RFIDStatus.OPERATION_SUCCESS;
        }

        /// <summary>
        /// Copies length words of data to word address of memBank, when the tag is selected as in
        /// ReadTagData, and saves the tag file.
        /// </summary>
        public RFIDStatus WriteTagData(uint timeOut, byte maskBank, ushort maskPointer, ushort maskLength, byte[] maskData, byte memBank, ushort address, ushort length, ushort[] data, out byte tagCount)
        {
            if (!Selected(maskBank, maskPointer, maskLength, maskData))
            {
                tagCount = 1;
                return RFIDStatus.NO_TAG_SELECTED;
            }
            Array.Copy(data, 0, banks[memBank], address, length);
            File.WriteAllLines(tagFile, banks.Select(bank => string.Join(" ", bank.Select(word => word.ToString("X4")))));
            tagCount = 0;
            return RFIDStatus.OPERATION_SUCCESS;
        }

        // Compares bit by bit, each word's and each byte's most significant bit first.
        private bool Selected(byte bank, ushort firstBit, ushort bitCount, byte[] maskData)
        {
            ushort[] words = banks[bank];
            for (int i = 0; i < bitCount; i++)
            {
                int bit = firstBit + i;
                if (bit >= words.Length * 16)
                    return false;
                int tagBit = (words[bit / 16] >> (15 - bit % 16)) & 1;
                int maskBit = (maskData[i / 8] >> (7 - i % 8)) & 1;
                if (tagBit != maskBit)
                    return false;
            }
            return true;
        }
    }
}
