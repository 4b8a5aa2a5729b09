// Stand-in for SAP Business One's DI API (SAPbobsCOM): only the parts the project touches.
namespace SAPbobsCOM
{
    public enum BoStatus { bost_Open, bost_Close }

    /// <summary>A document line as the DI API holds it.</summary>
    public class Document_Lines
    {
        public BoStatus LineStatus { get; set; }
    }
}
