/*
 * Warehouse list reply, where each PrivovioWarehouse has a string Id, unlike the int WarehouseId
 * used on documents.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioWarehouses
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioWarehouse> PrivovioWarehouseItems { get; set; }
    }

    public class PrivovioWarehouse
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
