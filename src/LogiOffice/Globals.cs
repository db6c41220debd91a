namespace LogiOffice
{
    /// <summary>
    /// The add-in instance that Excel started; MyWebSocket reaches Excel through it.
    /// </summary>
    public static class Globals
    {
        public static ThisAddIn ThisAddIn;
    }
}
