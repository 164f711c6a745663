namespace RechnungsManager_V2.Models
{
    // Die Dienstleistungen als Paket-Service-ID: Paketpost ist GLS, Parcel Casa ist DPD.
    public enum PackageProduct
    {
        /// <summary>
        /// ConvertRechnungen checks for id 0 to switch into GLS mode.
        /// </summary>
        Paketpost = 0,
        ParcelCasa = 1
    }
}
