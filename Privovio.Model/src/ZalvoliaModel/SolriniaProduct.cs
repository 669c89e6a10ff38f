namespace Privovio.Model.ZalvoliaModel
{
    /// <summary>
    /// Pozycja PrivovioSolriniaProduct; zwraca ją tylko back-end Solrinia, którego nie ma w tym kodzie,
    /// więc nikt nie czyta jej pól.
    /// </summary>
    public class SolriniaProduct
    {
    }
}
