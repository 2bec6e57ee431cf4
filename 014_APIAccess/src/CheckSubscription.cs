/*
 * Decides whether this installation may run, either by checking a new license key or by checking
 * the stored order, against two web endpoints and a SQL table of per-machine activations. With a
 * key, IsValidSubscription gets the license through GetLicense and writes the order number and a
 * MAC-based hardware id into the shared BackupConfig singleton. It then records the machine with
 * UpdateHardwareLicense or CreateHardwareLicense before calling ActivateLicense. Without a key it
 * reads the saved order through GetOrder and maps the order status to an InstallStatus, with a
 * grace period when the order cannot be fetched. GetRequest and both SQL methods share one retry
 * pattern, and every credential is decrypted from settings before use.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BackupUtilities;

namespace APIAccess
{
    public class CheckSubscription
    {
        /// <summary>
        /// Number of days after the last successful order check during which a failed order fetch
        /// still yields Pending instead of Cancelled.
        /// </summary>
        private const int PENDING_DAYS = 10;
        /// <summary>
        /// Password given to AESThenHMAC.SimpleDecryptWithPassword for every stored setting; if it
        /// does not match, every decryption throws and each caller logs and gives up at once.
        /// </summary>
        private static string mCompany = "AlneDex, LLC";
        /// <summary>
        /// One static log shared by all instances and by the static methods, so every step of an
        /// activation ends up in the same file.
        /// </summary>
        private static Logging mActivateLog = new Logging(Logging.LogFile.Activate);
        /// <summary>
        /// Attempt count used by GetRequest, UpdateHardwareLicense and CreateHardwareLicense; it is
        /// public and static, so a change affects all callers.
        /// </summary>
        public static int mMaxRetries = 4;
        /// <summary>
        /// Base delay in milliseconds; after failed attempt i the loops wait mWaitTime * i, so with
        /// the defaults the waits are 500, 1000, 1500 and 2000 ms, 5 seconds in all besides request
        /// time.
        /// </summary>
        public static int mWaitTime = 500;

        /// <summary>
        /// Base URL for orders; GetOrder appends the order number directly, so it must end with a
        /// slash.
        /// </summary>
        public string EndPointWc { get; set; }
        /// <summary>
        /// Base URL for licenses; GetLicense and ActivateLicense append to it directly, and
        /// GetRequest picks its credentials by finding "lmfwc" in the URL, so this value must
        /// contain that segment and EndPointWc must not.
        /// </summary>
        public string EndPointLmwc { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }

        public CheckSubscription()
        {
            EndPointWc = "https://store.example/wp-json/wc/v3/orders/";
            EndPointLmwc = "https://store.example/wp-json/lmfwc/v2/licenses/";
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
        }

        /// <summary>
        /// Validates if the license is existing and gets the status of the order relate
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns></returns>
        public InstallStatus IsValidSubscription(string licenseKey = "")
        {
            // Changing license
            if (licenseKey != string.Empty)
            {
                var hardwareKey = GetUniqueId();
                if (hardwareKey != string.Empty)
                    BackupConfig.Instance.UniqueId = hardwareKey;
                mActivateLog.LogText($"IsValidSubscription: Hardware ID = {hardwareKey}");

                // The key is stored before it is verified, so it stays in the config even when
                // this method later returns Error or LicenseFull.
                BackupConfig.Instance.LicenseKey = licenseKey;
                mActivateLog.LogText("IsValidSubscription: Verifying new license for = " + licenseKey);
                var license = GetLicense(licenseKey);
                // A failed fetch or a body that deserializes to null ends here, after LicenseKey
                // and UniqueId were already written but before the order number or any activation
                // row changes.
                if (license == null || license.data == null)
                {
                    mActivateLog.LogText("IsValidSubscription: Subscription not returned!");
                    return InstallStatus.Error;
                }

                if (license.data.orderId != null)
                {
                    string orderId = license.data.orderId.ToString();
                    mActivateLog.LogError("IsValidSubscription: Order ID = " + orderId);
                    // Reads the three characters after the last hyphen, e.g. key "AAAA-BBBB-STLX"
                    // gives "STL"; such keys store "0000", which GetOrder reports as completed
                    // without any network call. The key needs at least three characters after its
                    // last hyphen for Substring to succeed.
                    var lastPart = licenseKey.Substring(licenseKey.LastIndexOf("-") + 1, 3);
                    if (lastPart.Equals("STL") || lastPart.Equals("PRL"))
                    {
                        BackupConfig.Instance.OrderNumber = "0000";
                        mActivateLog.LogText("GetOrder: Order number updated");
                    }
                    else
                        BackupConfig.Instance.OrderNumber = orderId;
                }
                else
                {
                    // With no order on the license the number is "0000" as well, so every later
                    // order check for this key reports completed.
                    BackupConfig.Instance.OrderNumber = "0000";
                    mActivateLog.LogError("IsValidSubscription: No Order ID!");
                }

                // Missing counts become 0; with both at 0 the capacity check below gives
                // LicenseFull because 0 >= 0, unless the SQL step already returned Reinstall.
                var activationCount = license.data.timesActivated ?? 0;
                var activationMax = license.data.timesActivatedMax ?? 0;

                mActivateLog.LogText("IsValidSubscription: License OK, activation count = " + activationCount);
                mActivateLog.LogText("IsValidSubscription: License OK, activation max   = " + activationMax);

                // Stays NotInstalled when there is no hardware key, so the flow skips the SQL step
                // and goes straight to the capacity check and remote activation.
                var updated = InstallStatus.NotInstalled;

                if (hardwareKey != string.Empty)
                {
                    BackupConfig.Instance.UniqueId = hardwareKey;
                    // Returns Reinstall when the machine is already listed, LicenseUpdated when it
                    // was appended, LicenseFull, Error, or NotInstalled when the key has no row;
                    // only NotInstalled leads to a new row.
                    updated = UpdateHardwareLicense(licenseKey, hardwareKey, activationMax, activationCount);
                    if (updated == InstallStatus.NotInstalled)
                    {
                        // The new row counts this machine as one more install than the remote
                        // count, e.g. a license at 2 of 5 yields install_count 3 and install_max
                        // 5.
                        var newActivation = new ActivationRecord
                        {
                            product = license.data.productId.ToString(),
                            license_key = licenseKey,
                            order_id = license.data.orderId ?? 0,
                            hardware_keys = hardwareKey,
                            reinstall_count = 0,
                            install_count = activationCount + 1,
                            install_max = activationMax,
                            install_date = DateTime.Now
                        };
                        CreateHardwareLicense(newActivation);
                        // CreateHardwareLicense reports failures only to the log; this value only
                        // matters for the Reinstall and LicenseFull checks that follow.
                        updated = InstallStatus.Installed;
                    }
                }
                else
                    mActivateLog.LogText("IsValidSubscription: No hardware key!");

                // A machine that is already listed returns before the capacity check and before
                // ActivateLicense, so it uses no further remote activation even when the license
                // is at its maximum.
                if (updated == InstallStatus.Reinstall)
                {
                    mActivateLog.LogText("IsValidSubscription: Reinstall for = " + licenseKey);
                    return InstallStatus.Reinstall;
                }

                // Uses the remote counts, e.g. 3 of 3 gives LicenseFull, even though a row may
                // already have been updated or created above. An Error from the SQL step does not
                // stop the flow; it falls through to remote activation.
                if (activationCount >= activationMax || updated == InstallStatus.LicenseFull)
                {
                    mActivateLog.LogError("IsValidSubscription: License full, license number = " + licenseKey);
                    return InstallStatus.LicenseFull;
                }

                // Any non-null deserialized response counts as a successful activation.
                var activated = ActivateLicense(licenseKey);
                if (activated != null)
                {
                    mActivateLog.LogText("IsValidSubscription: License installed = " + licenseKey);
                    return InstallStatus.Installed;
                }
                mActivateLog.LogError("IsValidSubscription: ActivateLicense Failed!");
                return InstallStatus.Error;
            }
            // Checking pending status
            var order = GetOrder();
            // GetOrder returns null only when the fetch or parse failed; empty and "0000" order
            // numbers give synthetic orders instead, so they never reach the grace-period logic.
            if (order == null)
            {
                var lastUpdate = BackupConfig.Instance.LastOrderUpdate;
                // Without a recorded successful check there is no grace period, so the result is
                // Cancelled at once.
                if (lastUpdate == string.Empty)
                {
                    mActivateLog.LogError("IsValidSubscription: Can't retieve last update date");
                    return InstallStatus.Cancelled;
                }

                // If the last completed check was stored 4 days ago, the pending date lies 6 days
                // ahead and the result is Pending; after 11 days it is in the past and the result
                // is Cancelled. A stored value not in yyyy-MM-dd form makes ParseExact throw out
                // of this method.
                var pendingDate = DateTime.ParseExact(lastUpdate, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(PENDING_DAYS);
                if (pendingDate < DateTime.Now)
                {
                    mActivateLog.LogError(string.Format("IsValidSubscription: Can't update for at least {0} days", PENDING_DAYS.ToString()));
                    return InstallStatus.Cancelled;
                }
                mActivateLog.LogError("IsValidSubscription: Can't get order, status now pending. Last update=" + lastUpdate);
                return InstallStatus.Pending;
            }

            // A status not listed in the switch below returns NotInstalled.
            var installed = InstallStatus.NotInstalled;

            switch (order.status)
            {
                // Only the two accepted statuses refresh LastOrderUpdate, which restarts the grace
                // window used when a later fetch fails.
                case "completed":
                    BackupConfig.Instance.LastOrderUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                    mActivateLog.LogText("IsValidSubscription: Status = " + order.status);
                    installed = InstallStatus.Installed;
                    break;
                case "wps_renewal":
                    BackupConfig.Instance.LastOrderUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                    mActivateLog.LogText("IsValidSubscription: Status = " + order.status);
                    installed = InstallStatus.Installed;
                    break;
                // These statuses give Cancelled and leave LastOrderUpdate alone, so an earlier
                // grace window is not extended.
                case "processing":
                case "pending":
                case "on-hold":
                case "checkout-draft":
                case "failed":
                case "cancelled":
                case "refunded":
                    mActivateLog.LogError("IsValidSubscription: Status = " + order.status);
                    installed = InstallStatus.Cancelled;
                    break;
            }
            return installed;
        }

        /// <summary>
        /// Performs an authenticated GET and returns the body as text. Every failure path, from
        /// decryption through the retries, ends in null rather than an exception, so callers only
        /// need a null check.
        /// </summary>
        public static async Task<string> GetRequest(string url)
        {
            var clearKey1 = string.Empty;
            var clearKey2 = string.Empty;

            try
            {
                // The license endpoint and the order endpoint use different credential pairs,
                // chosen only by whether the URL contains "lmfwc".
                var isLicenseManager = url.Contains("lmfwc");
                clearKey1 = isLicenseManager ?
                    AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey3, mCompany) :
                    AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey1, mCompany);
                clearKey2 = isLicenseManager ?
                    AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey4, mCompany) :
                    AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey2, mCompany);
            }
            catch (Exception ex)
            {
                mActivateLog.LogError(string.Format("GetRequest: Unable to decrypt access codes -> {0}", ex.Message));
                return null;
            }

            for (int i = 1; i <= mMaxRetries; i++)
            {
                try
                {
                    // A new HttpClient is created and disposed for every attempt, with the
                    // Authorization header set again each time.
                    using (var http = new HttpClient { BaseAddress = new Uri(url) })
                    {
                        //Set base64Encodedkey and  set authentication on httpclient header 
                        var base64Encodedkey = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(clearKey1 + ":" + clearKey2));
                        // Basic authentication encodes "first:second" as ISO-8859-1 bytes in
                        // base64, e.g. "ab:cd" becomes "YWI6Y2Q=".
                        http.DefaultRequestHeaders.Add("Authorization", "Basic " + base64Encodedkey);
                        using (HttpResponseMessage response = await http.GetAsync(url).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                try
                                {
                                    var res =  await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                    // Every ":[]" becomes ":null" and one fixed subtotal/total
                                    // object becomes null before the callers deserialize; these
                                    // are plain text replacements applied anywhere in the body.
                                    res = res.Replace(":[]", ":null");
                                    res = res.Replace("{\"subtotal\":[0],\"total\":[0]}", "null");                                    
                                    return res;
                                }
                                catch (Exception ex)
                                {
                                    // A failed read counts as a failed attempt: the loop waits and
                                    // tries again.
                                    mActivateLog.LogError("GetRequest: Error = " + ex.Message);
                                }
                            }
                            else if (response.StatusCode == HttpStatusCode.RequestTimeout ||
                                     response.StatusCode == HttpStatusCode.InternalServerError ||
                                     response.StatusCode == HttpStatusCode.GatewayTimeout ||
                                     response.StatusCode == HttpStatusCode.ServiceUnavailable ||
                                     response.StatusCode == HttpStatusCode.BadGateway ||
                                     response.StatusCode == (HttpStatusCode)425 ||                      // 425 == HttpStatusCode. tooEarly (for renewal before order is ready)
                                     response.StatusCode ==  (HttpStatusCode)429 )                      // 429 == HttpStatusCode. too many request ( Caddy web server )        
                            {
                                // Transient statuses, including 425 and 429, are only logged, so
                                // the loop waits and retries until mMaxRetries is used up.
                                mActivateLog.LogError($"GetRequest: Attempt {i} -> HTTP Status Code = {response.StatusCode}");
                            }
                            else
                            {
                                // Any other non-success status, e.g. 404 or 401, ends the retries
                                // at once and the method returns null.
                                mActivateLog.LogError($"GetRequest: status = {response.StatusCode}");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions such as timeouts or name-resolution failures are retried like the
                    // transient statuses.
                    mActivateLog.LogError($"GetRequest: Attempt {i} -> Exception = {ex}");
                }
                // Blocks the thread inside the async method; the linear backoff grows with the
                // attempt number.
                Task.Delay(mWaitTime * i).Wait();
            }
            return null;
        }
        /// <summary>
        /// Gets the wordpress lucens from licence key
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns>license</returns>
        public LicenseManager GetLicense(string licenseKey)
        {
            try
            {
                // The key is appended directly to the license base URL, so a key containing
                // URL-reserved characters changes the path.
                var endPoint = EndPointLmwc + licenseKey;

                // Blocks on the async request; GetRequest uses ConfigureAwait(false), so its
                // continuations do not need the calling context.
                var jsonResponse = GetRequest(endPoint).GetAwaiter().GetResult();
                mActivateLog.LogText("GetLicense: url = " + endPoint);

                // GetRequest signals every failure with null; an empty body is treated the same
                // way.
                if (!string.IsNullOrEmpty(jsonResponse))
                {
                    mActivateLog.LogText("GetLicense: response = " + jsonResponse);
                    // A body that does not fit LicenseManager throws a JsonException, which the
                    // catch below turns into null.
                    var lcd = JsonSerializer.Deserialize<LicenseManager>(jsonResponse);
                    return lcd;
                }
                mActivateLog.LogError($"GetLicense: null response");
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("GetLicense: Error = " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// activate wordpress license call
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns></returns>
        public LicenseManager ActivateLicense(string licenseKey)
        {
            try
            {
                // Builds the activation URL from the license base, an activate segment and the
                // key.
                var url = EndPointLmwc + "activate\\" + licenseKey;

                var response = GetRequest(url).GetAwaiter().GetResult();

                mActivateLog.LogText("ActivateLicense: url = " + url);

                mActivateLog.LogText("ActivateLicense: response = " + response);
                // A null response makes Deserialize throw, and the catch returns null, which
                // IsValidSubscription reports as Error.
                var lcd = JsonSerializer.Deserialize<LicenseManager>(response);
                return lcd;
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("ActivateLicense: Error = " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the order from wocommerce, yje order number is in the licence json
        /// </summary>
        /// <returns></returns>
        public Order GetOrder()
        {
            try
            {
                var orderNumber = BackupConfig.Instance.OrderNumber;
                // An empty order number gives a synthetic failed order, which IsValidSubscription
                // maps to Cancelled, without any network call.
                if (orderNumber == string.Empty)
                {
                    mActivateLog.LogText("GetOrder: No order number disabled");
                    return new Order() { status = "failed" };
                }
                // "0000" is the marker written for keys with the STL or PRL suffix and for
                // licenses with no order; it is always reported as completed.
                if (orderNumber == "0000")
                {
                    mActivateLog.LogText("GetOrder: No order found");
                    return new Order() { status = "completed" };
                }

                var endPoint = EndPointWc + BackupConfig.Instance.OrderNumber;
                var jsonResponse = GetRequest(endPoint).GetAwaiter().GetResult();
                mActivateLog.LogText("GetOrder: url = " + endPoint);

                // A null response falls through to the final null, which starts the grace-period
                // logic in IsValidSubscription.
                if (jsonResponse != null)
                {
                    mActivateLog.LogText("GetOrder: response = " + jsonResponse);
                    var res = JsonSerializer.Deserialize<Order>(jsonResponse);
                    return res;
                }
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("GetOrder: Error = " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Records this machine in the activation rows for the key and reports what happened as an
        /// InstallStatus. It decrypts the database credentials, reads the rows, then either counts
        /// a reinstall, appends the hardware key, refuses a full license, or reports NotInstalled
        /// when the key has no row.
        /// </summary>
        public static InstallStatus UpdateHardwareLicense(string licenseKey, string hardwareKey, int timesActivatedMax,
            int timesActivated )
        {
            var sqlDataSource = string.Empty;
            var sqlUserName = string.Empty;
            var sqlPassword = string.Empty;
            bool incrementReinstallCount = false;
            bool incrementActivationCount = false;
            var table = "dbo.Activations";
            // True while the remote license still has room, e.g. 2 of 5 gives true and 5 of 5
            // gives false.
            var addActivation = timesActivatedMax > timesActivated;

            try
            {
                // The three settings hold the server, the user name and the password; a decryption
                // failure returns Error before any connection is made.
                sqlDataSource = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey7, mCompany);
                sqlUserName = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey5, mCompany);
                sqlPassword = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey6, mCompany);
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("Unable to decrypt access codes -> " + ex.Message);
                return InstallStatus.Error;
            }

            // Only a SqlException is retried; any other exception leaves this method.
            for (int i = 1; i <= mMaxRetries; i++)
            {
                try
                {

                    var sqlBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = sqlDataSource,
                        UserID = sqlUserName,
                        Password = sqlPassword,
                        InitialCatalog = "AlneDex Activation",
                    };

                    using (var connection = new SqlConnection(sqlBuilder.ConnectionString))
                    {
                        // These flags and the record are new for each attempt, so every retry
                        // re-reads the current rows.
                        var activationExists = false;
                        var hardwareKeyExists = false;
                        var existingActivation = new ActivationRecord();

                        // Update if existing
                        var sqlQuery = $"SELECT hardware_keys, reinstall_count, install_count, install_max, install_date, order_id " +
                                       $"from {table} WHERE license_key=@key";
                        using (var command = new SqlCommand(sqlQuery, connection))
                        {
                            connection.Open();
                            command.Parameters.AddWithValue("@key", licenseKey);
                            using (var reader = command.ExecuteReader())
                            {
                                // Each row overwrites existingActivation, so with several rows for
                                // one key only the last row read is updated, unless a row matches
                                // first.
                                while (reader.Read())
                                {
                                    existingActivation.hardware_keys = reader.GetString(0);
                                    existingActivation.reinstall_count = reader.GetInt32(1);
                                    existingActivation.install_count = reader.GetInt32(2);
                                    existingActivation.install_max = reader.GetInt32(3);
                                    existingActivation.install_date = reader.GetDateTime(4);
                                    existingActivation.order_id = reader.GetInt32(5);
                                    // A substring test on the comma-separated list: "AABB,CCDD"
                                    // contains "CCDD", so that machine counts as a reinstall.
                                    if (existingActivation.hardware_keys.Contains(hardwareKey))
                                    {
                                        hardwareKeyExists = true;
                                        break;
                                    }

                                    // Only logs when the SQL count is at its maximum; it does not
                                    // change the outcome.
                                    if (existingActivation.install_count >= existingActivation.install_max)
                                    {
                                        mActivateLog.LogError($"UpdateHardwareLicense: Install count mismatch error -> Backend:{timesActivated}, SQL:{existingActivation.install_count}");
                                    }

                                    // Refuses only when both the remote license and the SQL row
                                    // are full; while the remote license has room, the key is
                                    // appended even past the SQL maximum.
                                    if (!addActivation && existingActivation.install_count >= existingActivation.install_max)
                                    {
                                        // Free and pro license should always add more activation
                                        return InstallStatus.LicenseFull;
                                    }

                                    // Appends the machine to the list, e.g. "AABB" becomes
                                    // "AABB,CCDD".
                                    existingActivation.hardware_keys += "," + hardwareKey;
                                    activationExists = true;
                                }
                            }
                        }

                        if (hardwareKeyExists)
                        {
                            // The flag is declared outside the retry loop, so the increment is
                            // applied at most once per call.
                            if (!incrementReinstallCount)
                            {
                                existingActivation.reinstall_count += 1;
                                incrementReinstallCount = true;
                            }

                            using (var command2 = connection.CreateCommand())
                            {
                                // The WHERE clause matches on the key only, so every row for this
                                // key gets the same reinstall_count.
                                command2.CommandText = $"UPDATE {table} SET reinstall_count = @reinstall_count " + "WHERE license_key = @key";
                                command2.Parameters.AddWithValue("@reinstall_count", existingActivation.reinstall_count);
                                command2.Parameters.AddWithValue("@key", licenseKey);
                                command2.ExecuteNonQuery();
                                connection.Close();
                            }
                            mActivateLog.LogText("UpdateHardwareLicense: Reinstall detected for : " + hardwareKey);
                            return InstallStatus.Reinstall;
                        }

                        if (activationExists)
                        {
                            // As with the reinstall count, the flag limits the increment to once
                            // per call even if the update is retried.
                            if (!incrementActivationCount)
                            {
                                existingActivation.install_count += 1;
                                incrementActivationCount = true;
                            }
                            using (var command = connection.CreateCommand())
                            {
                                // Writes the extended hardware list and the new count to every row
                                // with this key.
                                command.CommandText = $"UPDATE {table} SET hardware_keys = @hardware_keys, install_count = @install_count " + "WHERE license_key = @key";
                                command.Parameters.AddWithValue("@hardware_keys", existingActivation.hardware_keys);
                                command.Parameters.AddWithValue("@install_count", existingActivation.install_count);
                                command.Parameters.AddWithValue("@key", licenseKey);
                                command.ExecuteNonQuery();
                                connection.Close();
                            }

                            mActivateLog.LogText("UpdateHardwareLicense: Activation updated for : " + hardwareKey);
                            return InstallStatus.LicenseUpdated;
                        }
                        // No row exists for the key, so the caller creates one with
                        // CreateHardwareLicense.
                        mActivateLog.LogText("UpdateHardwareLicense: Not installed for : " + hardwareKey);
                        return InstallStatus.NotInstalled;
                    }
                }
                catch (SqlException ex)
                {
                    mActivateLog.LogError("UpdateHardwareLicense: Error = " + ex.Message);
                }
                // Delay before the next attempt; it also runs after the last failed attempt.
                Task.Delay(mWaitTime * i).Wait();
            }
            // Reached only when every attempt threw a SqlException; IsValidSubscription does not
            // stop on it.
            return InstallStatus.Error;
        }


        /// <summary>
        /// Inserts one activation row with the given values, retrying on SqlException, and reports
        /// the outcome only through the log.
        /// </summary>
        public static void CreateHardwareLicense(ActivationRecord newActivation)
        {
            var sqlDataSource = string.Empty;
            var sqlUserName = string.Empty;
            var sqlPassword = string.Empty;

            try
            {
                // Same settings as UpdateHardwareLicense; a decryption failure returns without
                // touching the database.
                sqlDataSource = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey7, mCompany);
                sqlUserName = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey5, mCompany);
                sqlPassword = AESThenHMAC.SimpleDecryptWithPassword(Properties.Settings.Default.theKey6, mCompany);
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("Unable to decrypt access codes -> " + ex.Message);
                return;
            }

            for (int i = 1; i <= mMaxRetries; i++)
            {
                try
                {
                    var sqlBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = sqlDataSource,
                        UserID = sqlUserName,
                        Password = sqlPassword,
                        InitialCatalog = "AlneDex Activation",
                    };

                    using (var connection = new SqlConnection(sqlBuilder.ConnectionString))
                    {
                        string sql = "INSERT INTO dbo.Activations(product, hardware_keys, license_key, reinstall_count, install_count, install_max, install_date, order_id) "
                        + $"VALUES(product, hardware_keys, license_key, reinstall_count, install_count, install_max, install_date, order_id)";
                        using (var command = new SqlCommand(sql, connection))
                        {
                            connection.Open();
                            using (var command2 = connection.CreateCommand())
                            {                             
                                // Values are passed as parameters, so product names, keys and
                                // hardware lists are not parsed as SQL.
                                command2.CommandText =
                                    "INSERT INTO dbo.Activations(product, license_key, hardware_keys, reinstall_count, install_count, install_max, install_date, order_id) " +
                                    "VALUES (@product, @license_key, @hardware_keys, @reinstall_count, @install_count, @install_max, @install_date, @order_id)";

                                command2.Parameters.AddWithValue("@product", newActivation.product);
                                command2.Parameters.AddWithValue("@license_key", newActivation.license_key);
                                command2.Parameters.AddWithValue("@hardware_keys", newActivation.hardware_keys);
                                command2.Parameters.AddWithValue("@reinstall_count", newActivation.reinstall_count);
                                command2.Parameters.AddWithValue("@install_count", newActivation.install_count);
                                command2.Parameters.AddWithValue("@install_max", newActivation.install_max);
                                command2.Parameters.AddWithValue("@install_date", newActivation.install_date);
                                command2.Parameters.AddWithValue("@order_id", newActivation.order_id);
                                command2.ExecuteNonQuery();
                                mActivateLog.LogText("CreateHardwareLicense: License product : " + newActivation.product);
                                mActivateLog.LogText("CreateHardwareLicense: License key     : " + newActivation.license_key);
                                mActivateLog.LogText("CreateHardwareLicense: License HW keys : " + newActivation.hardware_keys);
                                mActivateLog.LogText("CreateHardwareLicense: Reinstall count : " + newActivation.reinstall_count);
                                mActivateLog.LogText("CreateHardwareLicense: License count   : " + newActivation.install_count);
                                mActivateLog.LogText("CreateHardwareLicense: License max     : " + newActivation.install_max);
                                // install_date is nullable, so the null-conditional call logs an
                                // empty date when it is not set.
                                mActivateLog.LogText("CreateHardwareLicense: Install date    : " + newActivation.install_date?.ToString("yyyy-MM-dd"));
                                mActivateLog.LogText("CreateHardwareLicense: Order id        : " + newActivation.order_id);
                            }
                        }
                    }
                    // Leaves the retry loop after the insert and the logging; only a SqlException
                    // leads to another attempt.
                    break; //success
                }
                catch (SqlException ex)
                {
                    mActivateLog.LogError("CreateHardwareLicense: Error = " + ex.Message);
                }
                Task.Delay(mWaitTime * i).Wait();
            }

        }

        /// <summary>
        /// Returns the MAC of the first interface whose status is Up, in the order the system
        /// enumerates them, as hex without separators, e.g. "001122AABBCC". When no interface is
        /// Up, FirstOrDefault gives null. The second method is used only when enumeration throws.
        /// </summary>
        public string GetUniqueId()
        {
            string macAddresses = string.Empty;

            // Mac address of NIC with status 'Up
            try
            {
                macAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
                return macAddresses;

            }
            catch (Exception ex)
            {
                mActivateLog.LogError("GetUniqueId Error = " + ex.Message);
            }

            //  Mac address of NIC that connects to internet. Hard to capture hotspot
            macAddresses = string.Empty;
            macAddresses = GetCurrentMAC();
            return macAddresses;
        }

        /// <summary>
        /// Finds the local address the system uses for outbound traffic by opening a TCP connection
        /// to a public host on port 80, then returns the MAC of the interface holding that address,
        /// or null when none matches or any step fails.
        /// </summary>
        private string GetCurrentMAC()
        {
            try
            {
                TcpClient Tcp = new TcpClient();
                // Takes the first address DNS returns; the remote host only serves to make the
                // system choose a local endpoint.
                Tcp.Client.Connect(new IPEndPoint(Dns.GetHostAddresses("www.google.com")[0], 80));
                while (!Tcp.Connected) { Thread.Sleep(500); }; //loop until connected
                var myAddress = ((IPEndPoint)Tcp.Client.LocalEndPoint).Address;
                // Mapping to IPv4 on both sides lets an IPv4-mapped IPv6 address match the plain
                // IPv4 address listed on an interface.
                if (myAddress.IsIPv4MappedToIPv6)
                    myAddress = myAddress.MapToIPv4();
                System.Diagnostics.Debug.WriteLine(myAddress);
                Tcp.Client.Disconnect(false);
                Tcp.Close();
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (networkInterfaces == null || networkInterfaces.Length == 0)
                {
                    mActivateLog.LogError("GetCurrentMAC: No network interface found");
                    return null;
                }
                // Walks every unicast address of every interface and stops at the first one equal
                // to the local endpoint address.
                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    var uniCastAddresses = networkInterface.GetIPProperties().UnicastAddresses;
                    if (uniCastAddresses == null || uniCastAddresses.Count <= 0)
                        continue;

                    for (int i = 0; i < uniCastAddresses.Count; i++)
                    {
                        var unicastAddress = uniCastAddresses[i];
                        if (unicastAddress.Address != null)
                        {
                            var uniCastIPAddress = unicastAddress.Address;
                            System.Diagnostics.Debug.WriteLine(uniCastIPAddress);
                            if (uniCastIPAddress.IsIPv4MappedToIPv6)
                                uniCastIPAddress = uniCastIPAddress.MapToIPv4();
                            System.Diagnostics.Debug.WriteLine(uniCastIPAddress);
                            if (uniCastIPAddress.Equals(myAddress))
                            {
                                var physicalAddress = networkInterface.GetPhysicalAddress();
                                // Each byte becomes two uppercase hex digits joined without
                                // separators, e.g. bytes 0x00 and 0x1A give "001A", the same
                                // format as the first method.
                                var hexList = physicalAddress.GetAddressBytes().Select(b => b.ToString("X2")).ToArray();
                                return string.Join("", hexList);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mActivateLog.LogError("GetCurrentMAC: Error = " + ex.Message);
            }
            mActivateLog.LogError("GetCurrentMAC: No address found");
            return null;
        }
    }
}
