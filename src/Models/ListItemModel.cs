namespace Melrivik.Models
{
    /// <summary>
    /// One choice of a ComboBox: TextField is shown, ValueField is the value.
    /// </summary>
    public class ListItemModel
    {
        public string TextField { get; set; }
        public string ValueField { get; set; }
    }
}
