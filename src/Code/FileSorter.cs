using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AudiobookPlayer.Code
{
    /// <summary>
    /// The purpose of this class is to order files like track01.mp3, track02.mp3, etc. No matter what format they have
    /// In case of innaproppriate naming this class will have not efect - files will be returned with no changes
    /// </summary>
    class FileSorter
    {
        /// <summary>
        /// Pairs a path with its numeric sort key.
        /// </summary>
        private class FileNameAndOrder
        {
            public string FileName;
            public long OrderId;

            public static int CompareByOrder(FileNameAndOrder x, FileNameAndOrder y)
            {
                return x.OrderId.CompareTo(y.OrderId);
            }
        }

        /// <summary>
        /// Create files sorted in order defined in filenames
        /// </summary>
        public List<string> OrderFiles(List<string> fileNames)
        {
            List<FileNameAndOrder> list = CreateFileList(fileNames);

            // The sort key comes from the digits only, so files without digits all get key 0. The
            // sort is stable, so files with equal keys keep their given order.
            list = list.OrderBy(x => x, Comparer<FileNameAndOrder>.Create(FileNameAndOrder.CompareByOrder)).ToList();

            return ListOfFileNames(list);
        }

        private List<string> ListOfFileNames(List<FileNameAndOrder> fileNameAndOrders)
        {
            List<string> list = new List<string>(fileNameAndOrders.Count);
            foreach (var fileNameAndOrder in fileNameAndOrders)
            {
                list.Add(fileNameAndOrder.FileName);
            }
            return list;
        }

        /// <summary>
        /// Get digits from filename savedin folder, ignoring other chars, save into Order" field
        /// </summary>
        private List<FileNameAndOrder> CreateFileList(List<string> fileNames)
        {
            List<FileNameAndOrder> list=new List<FileNameAndOrder>();
            foreach (var fileName in fileNames)
            {
                FileNameAndOrder fileNameAndOrder = new FileNameAndOrder()
                {
                    FileName = fileName,
                    OrderId = CalculateOrder(fileName)
                };
                list.Add(fileNameAndOrder);
            }

            return list;
        }

        /// <summary>
        /// Each digit run in "parent folder/file name" becomes one group in base 1000, taken left
        /// to right. For example, "Disc 2/Track 07.mp3" gives 2*1000+7 = 2007. Runs of 1000 or more
        /// spill into the previous group, and a name without digits gives 0.
        /// </summary>
        private long CalculateOrder(string fileName)
        {
            long result = 0;
            string shortName = GetParentDirectoryAndFileName(fileName);

            Regex regExpr=new Regex(@"\d+");
            MatchCollection matches=regExpr.Matches(shortName);
            foreach (Match match in matches)
            {
                result *=1000;
                result += Int64.Parse(match.Groups[0].Value);
            }

            return result;
        }

        /// <summary>
        /// The parent folder name is included so that numbered disc folders order their tracks. The
        /// extension is dropped so digits in it do not count, as with "mp3".
        /// </summary>
        private static string GetParentDirectoryAndFileName(string fileName)
        {
            //get parent directory
            string parentName = Path.GetDirectoryName(fileName);
            return Path.GetFileName(parentName) + "/" + Path.GetFileNameWithoutExtension(fileName);
        }
    }
}
