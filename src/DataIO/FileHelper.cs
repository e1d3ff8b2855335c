/*
 * Finds data files by name suffix in a folder and guesses the data format from the file extensions
 * present. Both look only at the folder's top level.
 */
using System;
using System.IO;
using System.Linq;

namespace DataIO {
    /// <summary>
    /// Determine the file formats by checking specific suffix
    /// </summary>
    public static class FileHelper {
        /// <summary>
        /// Requires exactly one file whose full path ends with the suffix, matched
        /// case-sensitively. Zero or several matches throw ApplicationException with a message for
        /// the user, while a blank or missing folder yields null.
        /// </summary>
        public static string GetFile(string folderPath, string suffix) {
            if (string.IsNullOrWhiteSpace(folderPath)) {
                return null;
            }

            if (!Directory.Exists(folderPath)) {
                return null;
            }

            var files = Directory.GetFiles(folderPath).Where(v => v.EndsWith(suffix, StringComparison.Ordinal)).ToArray();
            if (files.Length == 0) {
                throw new ApplicationException("File ending by " + suffix +
                                               " could not be found in the selected folder. Please add the missing files and try again.");
            }

            if (files.Length > 1) {
                throw new ApplicationException(
                    $"{files.Length} files ending by {suffix} were found in the selected folder. Please remove the redundant files and try again.");
            }

            return files[0];
        }


        /// <summary>
        /// Any .bin file, in any letter case, means TradeStation, and an empty folder is Unknown. A
        /// missing folder makes Directory.GetFiles throw.
        /// </summary>
        public static DataFormat DetermineDataFormat(string folderPath) {
            var files = Directory.GetFiles(folderPath, "*.*");
            if (files.Length == 0) {
                return DataFormat.Unknown;
            }

            if (files.Any(f =>
                Path.GetExtension(f).Equals(".bin", StringComparison.OrdinalIgnoreCase))) {
                return DataFormat.TradeStation;
            }

            return DataFormat.MultiCharts;
        }
    }
}
