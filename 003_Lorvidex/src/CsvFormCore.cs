/*
 * Plain data holders: a column choice pairs a value with a label, a review row pairs a field and
 * value with an effect, and a request item tracks one request's progress.
 */
namespace Lorvidex
{
    public sealed class CsvColumnChoice
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }

    public sealed class CsvFormReviewRow
    {
        public string Field { get; set; }
        public string Value { get; set; }
        public string Effect { get; set; }
    }

    public sealed class CsvFormRequestItem
    {
        /// <summary>
        /// The setters are internal, so only code in this assembly can change an item.
        /// </summary>
        public string RequestId { get; internal set; }
        public string Label { get; internal set; }
        public string Status { get; internal set; }
        public bool Acknowledged { get; internal set; }
        public int? RowIndex { get; internal set; }
        public string OutputName { get; internal set; }
        /// <summary>
        /// String conversion shows the label, which may be null.
        /// </summary>
        public override string ToString() { return Label; }
    }
}
