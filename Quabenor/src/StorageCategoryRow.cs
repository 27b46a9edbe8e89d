/*
 * Wraps a storage category for display, turning its localized name and recovery text, byte size,
 * item count and share of a grand total into ready-made strings.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer
{
    internal sealed class StorageCategoryRow
    {
        private readonly StorageCategory _category;
        private readonly long            _grandTotal;
        public StorageCategoryRow(StorageCategory category, long total)
        {
            _category = category;
            _grandTotal = total;
        }
        public string Name     => LocalizationService.Get(_category.Name);
        public string Path     => _category.Path;
        public string Recovery => LocalizationService.Get(_category.Recovery);
        public string SizeText => StorageManagerDialog.FormatBytes(_category.Bytes);
        /// <summary>
        /// N0 adds digit grouping and drops decimals, so 12345 shows as "12,345" under an English
        /// culture.
        /// </summary>
        public string CountText=> _category.Count.ToString("N0");
        /// <summary>
        /// Bytes as a percentage of the grand total with one decimal, e.g. 512 of 2048 gives "25.0
        /// %"; a total of zero or less returns "0 %" instead of dividing by zero.
        /// </summary>
        public string RatioText=> _grandTotal <= 0
                                  ? "0 %"
                                  : $"{100d * _category.Bytes / _grandTotal:0.0} %";
    }
}
