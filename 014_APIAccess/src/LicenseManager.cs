using System;

namespace APIAccess
{
    /// <summary>
    /// Reply of the licence manager REST service for one licence key (JSON, names as sent).
    /// </summary>
    public class LicenseManager
    {
        public LicenseData data { get; set; }
    }

    public class LicenseData
    {
        public int? orderId { get; set; }
        public int? productId { get; set; }
        public int? timesActivated { get; set; }
        public int? timesActivatedMax { get; set; }
    }

    /// <summary>
    /// Reply of the store REST service for one order (JSON); only its status is read.
    /// </summary>
    public class Order
    {
        public string status { get; set; }
    }

    /// <summary>
    /// One row of the activations table.
    /// </summary>
    public class ActivationRecord
    {
        public string product;
        public string license_key;
        public string hardware_keys;
        public int order_id;
        public int reinstall_count;
        public int install_count;
        public int install_max;
        public DateTime? install_date;
    }
}
