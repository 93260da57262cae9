/*
 * Hands out identifiers made of a two-character prefix and a four-digit base-62 counter, and keeps
 * progress in an XML file. The first call to GetNetNo, or the first after a block runs out, goes
 * through InitROID: ReadData loads the saved prefix and counter, then NextBlock's result is saved
 * by WriteData before any number is issued. GetNetNo returns the prefix plus the counter and steps
 * the counter with Add until it equals MAX_SEQNO, the last value of its block, then clears the
 * shared static fields so the next call reloads. ToDec and ToSixTwo convert between base-62 text
 * (0-9, A-Z, a-z) and int.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace Dornerel.API.Library.Helper
{
    public static class NetNoHelper2
    {
       public static string GetNetNo()
       {
            if ((m_strLOID == "") || (m_strROID == "")) InitROID();

            // The value is captured before the counter moves, so the caller gets the current
            // number and the field keeps the next one.
            string returnValue = m_strLOID + m_strROID;

            // At the block's last value the fields are cleared instead of advanced, so the next
            // call re-reads the file, which already holds the next block's start.
            if ( ToDec(m_strROID) == ToDec(MAX_SEQNO) )
            {
               m_strLOID = "";
               m_strROID = "";
               return returnValue;
            }
            else
            {
                m_strROID = Add(m_strROID, 1);
                return returnValue;
            }
       }


        public static void InitROID()
        {
            if ((m_strLOID == "") || (m_strROID == ""))
            {
                // Loads the saved prefix and counter, then reserves the next block by saving
                // its start. After a restart, numbers are handed out from the saved point,
                // past the block already in use. A file that can't be read or saved hands out
                // no number.
                if (ReadData(m_strPath, "S") == 0)
                    throw new InvalidOperationException("網單序號檔讀取失敗: " + m_strPath);
                // Example: a saved counter "0001" (1) gives NextBlock 3845, written as "0101",
                // while this session still counts 1 up to MAX_SEQNO "00zz" (3843).
                m_ChkPoint = NextBlock(m_strROID);
                if (WriteData(ToDec(m_ChkPoint), m_strPath, "S") == 0)
                {
                    // Clearing the fields makes the next GetNetNo retry the whole load and save.
                    m_strLOID = "";
                    m_strROID = "";
                    throw new InvalidOperationException("網單序號檔寫入失敗: " + m_strPath);
                }
            }
        }

        /// <summary>
        /// Two-character prefix, taken from the start of the saved text.
        /// </summary>
        static string m_strLOID = "";
        /// <summary>
        /// Next counter value to hand out, as base-62 text.
        /// </summary>
        static string m_strROID = "";
        /// <summary>
        /// Last counter value of the block that m_strROID is in.
        /// </summary>
        static string MAX_SEQNO = "";
        /// <summary>
        /// A relative path, so the file is looked up from the process's current directory.
        /// </summary>
        static string m_strPath = @"NetNo.xml";
        static string m_ChkPoint = "";

        static int ReadData(string strConfigFile, string sType)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(strConfigFile);

                // For any other type nothing is read, yet 1 is still returned.
                if (sType == "S")
                {
                    XmlNode n = doc.SelectSingleNode("//SNetNo");
                    // Text shorter than two characters, a missing node or a missing file all end
                    // in the catch and return 0.
                    m_strLOID = n.InnerText.Substring(0, 2);
                    m_strROID = n.InnerText.Substring(2);
                    MAX_SEQNO = MaxCurrentBlock(m_strROID);
                }
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }



        /// <summary>
        /// Returns 1 once the checkpoint is saved, 0 on any failure.
        /// </summary>
        static int WriteData(int nChkPointOid, string strConfigFile, string sType)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(strConfigFile);

                if (sType == "S")
                {
                    XmlNode node = doc.SelectSingleNode("//SNetNo");
                    // ToSixTwo pads the counter to at least four digits after the prefix.
                    node.InnerText = m_strLOID + ToSixTwo(nChkPointOid);
                }
                doc.Save(strConfigFile);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Each character is weighted by 62 to the power of its distance from the right end, so
        /// "10" is 62 and "zz" is 61*62+61 = 3843.
        /// </summary>
        public static int ToDec(string sixTwo)
        {
            int res = 0;
            char[] c = sixTwo.ToCharArray();
            for (int i = c.Length - 1, j = 0; i >= 0; i--, j++)
            {
                if (c[i] >= 'a')
                {
                    res += (c[i] - 'a' + 36) * (int)Math.Pow(62, j);
                }
                else if (c[i] >= 'A')
                {
                    res += (c[i] - 'A' + 10) * (j > 0 ? (int)Math.Pow(62, j) : 1);
                }
                else
                {
                    res += (c[i] - '0') * (j > 0 ? (int)Math.Pow(62, j) : 1);
                }
            }
            return res;
        }

        public static string ToSixTwo(int dec)
        {
            List<char> c = new List<char>();
            // The do-while emits "0" for zero; digits come out least significant first, hence the
            // reverse.
            do
            {
                int m = dec % 62;
                dec /= 62;
                if (m >= 36)
                {
                    c.Add((char)(m - 36 + 'a'));
                }
                else if (m >= 10)
                {
                    c.Add((char)(m - 10 + 'A'));
                }
                else
                {
                    c.Add((char)(m + '0'));
                }
            } while (dec > 0);
            c.Reverse();
            // Shorter results are padded to four characters, but longer ones are not cut.
            return new string(c.ToArray()).PadLeft(4, '0');
        }


        public static string Add(string sixTwo, int howMany)
        {
            // "zzzz" is 62^4-1 = 14776335; a sum one past it wraps to 1, not 0.
            int MaxSeqNo = ToDec("".PadLeft(4, 'z'));
            int digit = ToDec(sixTwo);
            digit += howMany;
            if (digit > MaxSeqNo)
            {
                digit %= MaxSeqNo;
            }
            return ToSixTwo(digit).PadLeft(4, '0');
        }

        /// <summary>
        /// Moves to the next multiple of 3844 (62 squared) plus one, so a new block never starts at
        /// a value ending in "00".
        /// </summary>
        public static string NextBlock(string sixTwo)
        {
            int MaxSeqNo = ToDec("".PadLeft(4, 'z'));
            int digit = ToDec(sixTwo);
            digit += 3844;
            if (digit > MaxSeqNo)
            {
                digit %= MaxSeqNo;
            }
            digit /= 3844;
            digit *= 3844;
            digit += 1;
            return ToSixTwo(digit).PadLeft(4, '0');
        }

        /// <summary>
        /// Example: any value from 3844 to 7687 yields 7687, the last value sharing its top two
        /// digits.
        /// </summary>
        public static string MaxCurrentBlock(string sixTwo)
        {
            int digit = ToDec(sixTwo);
            digit /= 3844;
            digit *= 3844;
            digit += 3843;
            return ToSixTwo(digit).PadLeft(4, '0');
        }

    }
}
