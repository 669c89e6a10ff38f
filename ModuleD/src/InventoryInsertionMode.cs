namespace ModuleD
{
    /// <summary>
    /// Metoda inwentaryzacji z ustawienia wtyczki INW= (1..3, zob. ERPOptimaPlugin.Initialize).
    /// Metody 2 i 3 dopisują pozycje do podarkusza istniejącego arkusza inwentaryzacyjnego
    /// (DocumentAction.DodajAIP).
    /// </summary>
    public enum InventoryInsertionMode
    {
        /// <summary>
        /// Metoda 3: pozycja, której nie da się dodać, jest pomijana, a podarkusz zapisywany
        /// z pozostałymi pozycjami.
        /// </summary>
        DelegationToFile = 3
    }
}
