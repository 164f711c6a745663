/*
 * Tracks edits to one price row and reports which values changed since the last saved state. The
 * editable properties raise PropertyChanged through Set. AcceptChanges records a snapshot, and
 * GetChanges compares the current values with that snapshot. Changed values come back in a
 * dictionary.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RechnungsManager_V2.PricingDialogs
{
    public class PriceRow : INotifyPropertyChanged
    {
        private double _beschreibung;
        private bool _usingWeight;
        private double _weightFrom;
        private double _weightTo;
        private double _ek;
        private double _vk;
        public int Id { get; set; }
        public string SCountry { get; set; } = "";
        public double Beschreibung { get { return _beschreibung; } set { Set(ref _beschreibung, value); } }
        public double Ek {get {return _ek;} set {Set(ref _ek, value);}}
        public double Vk { get { return _vk; } set { Set(ref _vk, value); } }
        public bool UsingWeight { get { return _usingWeight; } set { Set(ref _usingWeight, value); } }
        public double WeightFrom { get { return _weightFrom; } set { Set(ref _weightFrom, value); } }
        public double WeightTo { get { return _weightTo; } set { Set(ref _weightTo, value); } }
        public bool UsingSCountry { get; set; }
        /// <summary>
        /// Snapshot made by AcceptChanges. It stays null until the first call, so GetChanges
        /// returns an empty dictionary before then.
        /// </summary>
        private PriceRow _original;

        public void AcceptChanges()
        {
            // MemberwiseClone copies every field value, backing fields included, into a new object
            // without raising PropertyChanged.
            _original = (PriceRow)this.MemberwiseClone();
        }

        public Dictionary<string, object> GetChanges()
        {
            var changes = new Dictionary<string, object>();

            if (_original == null) return changes;

            // Keys differ from the property names: Beschreibung is reported as "Gewicht", Ek as
            // "OriginalPrice" and Vk as "Price". Id is not compared. Example: if Vk goes from 10
            // to 12 after AcceptChanges, the result is {"Price": 12}.
            if (this.Beschreibung != _original.Beschreibung)
                changes["Gewicht"] = this.Beschreibung;

            if (this.Ek != _original.Ek)
                changes["OriginalPrice"] = this.Ek;

            if (this.Vk != _original.Vk)
                changes["Price"] = this.Vk;

            if (this.UsingWeight != _original.UsingWeight)
                changes["usingWeight"] = this.UsingWeight;

            if (this.WeightFrom != _original.WeightFrom)
                changes["weightFrom"] = this.WeightFrom;

            if (this.WeightTo != _original.WeightTo)
                changes["weightTo"] = this.WeightTo;
            if (this.UsingSCountry != _original.UsingSCountry)
                changes["usingSCountry"] = this.UsingSCountry;
            // String != compares by text, so assigning a different instance with the same text is
            // not a change.
            if (this.SCountry != _original.SCountry)
                changes["sCountry"] = this.SCountry;

            return changes;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter passes only
        /// the field and the value.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // An equal value skips both the assignment and the notification. For example, setting
            // Vk from 5.0 to 5.0 raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
