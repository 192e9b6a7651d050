namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// One chapter of the chapter text track: its index, first audio sample, start time in
    /// milliseconds, title and subtitle.
    /// </summary>
    internal class CChapteInfo : AAXFile.ChapterInfo
    {
        private readonly string _title;
        private readonly string _subtitle;

        public CChapteInfo(int index, uint sample, uint startTimeMs, string title, string subtitle)
        {
            Index = index;
            ChapterSample = sample;
            StartTimeMs = startTimeMs;
            _title = title;
            _subtitle = subtitle;
        }

        public int Index { get; }

        public uint ChapterSample { get; }

        public uint StartTimeMs { get; }

        public override uint ChapterOffset { get { return StartTimeMs; } }

        public override string Title { get { return _title; } }

        public override string Description { get { return _subtitle; } }
    }
}
