/*
 * Data record for one promotion entry with flags and a status code.
 */
namespace RechnungsManager_V2.Models
{
    /// <summary>
    /// Class with an empty primary constructor, so it is built only through the parameterless form
    /// plus property setters.
    /// </summary>
    public class Werbeaktion()
    {      
        public bool Deletet { get; set; } = false;
        public int Id { get; set; }
        public int WerbeaktionId { get; set; }
        public string Name { get; set; } = "";
        public string Beschreibung { get; set; } = "";
        public bool Visible { get; set; } = true;
        public string Datum { get; set; } = "";
        public bool Edit { get; set; } = false;
        public int Status {  get; set; } = 0;
    }
}
