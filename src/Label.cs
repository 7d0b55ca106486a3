namespace ZebraHelper
{
    /// <summary>
    /// The label being composed: its size and darkness in dots, the cursor where the next element
    /// goes, the current font and the ZPL content gathered so far.
    /// </summary>
    public class Label
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Copies { get; set; }
        public int Darkness { get; set; }
        public int FontHeight { get; set; }
        public int FontWidth { get; set; }
        public string Content { get; set; }
        public string FontName { get; set; }
        public string Orientation { get; set; }
    }
}
