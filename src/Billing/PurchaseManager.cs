/*
 * Decides whether the app runs as the full version and keeps the license that proves it. A single
 * shared instance, built on first access, checks a legacy TurboActivate key and then a signed
 * purchase stored encrypted in the current user's registry. A purchase counts only if
 * VerifyPurchase accepts its flags, product id, install id and RSA signature. ProcessPurchase
 * saves a new license, ValidatePurchase rechecks it with the server at most once a day, and
 * Deactivate releases it. When the license is lost, the registry values are cleared, the full
 * version is dropped and PurchaseDeactivated is broadcast.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Paprika.Data;
using Paprika.Misc;
using Paprika.Properties;
using Paprika.Utils;
using wyDay.TurboActivate;

namespace Paprika.Billing
{
    class PurchaseManager
    {
        /// <summary>
        /// Lazy defers construction, and with it the registry and license checks, until Shared is
        /// first read.
        /// </summary>
        private static readonly Lazy<PurchaseManager> _Shared = new Lazy<PurchaseManager>(() => { return new PurchaseManager(); });
        public static PurchaseManager Shared => _Shared.Value;

        /// <summary>
        /// Without the full version, only this many non-deleted recipes are allowed;
        /// CheckRecipeLimit enforces it.
        /// </summary>
        private static int MAX_RECIPE_LIMIT = 50;
        private static bool USE_TRIAL_MODE = true;
        public static string WINDOWS_VERSION = "com.garletro.paprika.windows";

        public bool IsFullVersion { get; private set; }
        public bool IsLegacyActivated { get; private set; }
        
        private PurchaseManager()
        {
            // With trial mode off, every install is full. Otherwise the legacy key is tried first,
            // and the stored purchase only if that fails.
            if (USE_TRIAL_MODE)
            {
                CheckTurboActivate();
                if (!IsFullVersion)
                {
                    Purchase purchase = FindPurchase();
                    if (purchase != null)
                    {
                        if (VerifyPurchase(purchase))
                        {
                            // Sets the property directly, so unlike SetFullVersion this does not
                            // refresh the API client's user agent.
                            IsFullVersion = true;
                        }
                        else
                        {
                            // A stored purchase that fails verification is wiped, so the next
                            // start finds nothing to retry.
                            DeletePurchase();
                        }
                    }
                }
            }
            else
            {
                IsFullVersion = true;
            }
        }

        private void CheckTurboActivate()
        {
            // TurboActivate is called only if the installed TurboActivate.dll matches the expected
            // SHA-256 digest; any other file leaves both legacy flags false.
            string dllPath = System.IO.Path.Combine(SystemUtil.InstallDirectory(), "TurboActivate.dll");
            string hash = FileUtil.SHA256(dllPath);
            if (hash == "f14d2faca6770908f55ba5614038cf2b255d13c582613f2f192eb48a326ad42f")
            {
                try
                {
                    if (TurboActivate.IsProductKeyValid())
                    {
                        IsFullVersion = true;
                        IsLegacyActivated = true;
                    }
                }
                catch (TurboActivateException) { }
            }
        }

        public bool CheckRecipeLimit()
        {
            // Counts only recipes whose status is not "deleted". With 49 such recipes one more may
            // be added; with 50, none can be added unless the full version is on.
            int count = PaprikaContext.MainContext.Recipes.Where(r => r.Status != "deleted").Count();
            return IsFullVersion || count < MAX_RECIPE_LIMIT;
        }

        public async Task Deactivate()
        {
            // A legacy key is deactivated through TurboActivate. Otherwise the stored key and this
            // install's id go to the server. Errors on either path are swallowed so the local
            // removal below still runs.
            if (TurboActivate.IsProductKeyValid())
            {
                try
                {
                    TurboActivate.Deactivate(true);
                    IsLegacyActivated = false;
                }
                catch { }
            }
            else
            {
                Purchase purchase = FindPurchase();
                if (purchase != null)
                {
                    string installUid = Computer.GetInstallUid();
                    try
                    {
                        await PaprikaApiClient.SharedClient.DeactivateLicenseAsync(purchase.Details.Key, installUid);
                    }
                    catch (Exception) { }
                }
            }
            // Runs in every case, even when no purchase was found or the server call failed.
            RemovePurchase();
        }
        
        /// <summary>
        /// Being async void, this cannot be awaited and its callers never see its exceptions, so
        /// each failure path here returns quietly.
        /// </summary>
        public async void ValidatePurchase()
        {
            if (!IsFullVersion) return;
            
            Purchase purchase = FindPurchase();
            if (purchase == null) return;

            // Skips the server while the last successful check is under 24 hours old; validated 10
            // hours ago gives 10 hours and returns. A stored time in the future gives a negative
            // span and forces a new check.
            if (!String.IsNullOrEmpty(Settings.Default.LastValidated))
            {
                DateTime lastValidated = DateUtil.FromString(Settings.Default.LastValidated);
                TimeSpan timeSpan = DateTime.Now - lastValidated;
                if (timeSpan.TotalSeconds > 0 && timeSpan.TotalHours < 24)
                {
                    return;
                }
            }

            JObject response = null;
            try
            {
                string installUid = Computer.GetInstallUid();
                response = await PaprikaApiClient.SharedClient.ValidateLicenseAsync(purchase.Details.Key, installUid);
            }
            catch (ApiException ex)
            {
                // Only a server report that the activation does not exist revokes the license.
                // Network and other errors keep it.
                if (ex.Code == ApiException.ACTIVATION_NOT_FOUND)
                {
                    RemovePurchase();
                }
                return;
            }
            catch (Exception)
            {
                return;
            }

            // The server's fresh data and signature must pass the same checks as a stored
            // purchase. It is verified here but not written back to the registry.
            string data = (string)response["data"];
            string signature = (string)response["signature"];
            Purchase validated = new Purchase() { Data = data, Signature = signature };
            if (!VerifyPurchase(validated))
            {
                RemovePurchase();
            }
            else
            {
                // Recorded only after a successful verification, so a failed check leaves the old
                // timestamp.
                Settings.Default.LastValidated = DateUtil.ToString(DateTime.Now);
            }
        }

        /// <summary>
        /// After construction, every change of full-version state goes through here, so the API
        /// client's user agent is rebuilt to match.
        /// </summary>
        private void SetFullVersion(bool value)
        {
            IsFullVersion = value;
            PaprikaApiClient.SharedClient.SetUserAgent();
        }

        private void RemovePurchase()
        {
            DeletePurchase();
            SetFullVersion(false);

            Messenger.Default.Send(new PurchaseDeactivated());
        }

        public Purchase FindPurchase()
        {
            string path = "HKEY_CURRENT_USER\\SOFTWARE\\Hindsight Labs LLC\\Paprika Recipe Manager";
            // Both values must decrypt to non-empty text for a purchase to be returned; otherwise
            // the result is null.
            string encryptedData = (string)Registry.GetValue(path, "Data", "");
            string encryptedSignature = (string)Registry.GetValue(path, "Signature", "");
            // Each value is decrypted with the same label that SavePurchase used to encrypt it.
            string data = Crypto.Decrypt(encryptedData, "Purchase Data");
            string signature = Crypto.Decrypt(encryptedSignature, "Purchase Signature");
            if (!String.IsNullOrEmpty(data) && !String.IsNullOrEmpty(signature))
            {
                return new Purchase() { Data = data, Signature = signature };
            }
            return null;
        }

        private void DeletePurchase()
        {
            string path = "HKEY_CURRENT_USER\\SOFTWARE\\Hindsight Labs LLC\\Paprika Recipe Manager";
            // Overwrites both values with empty strings instead of deleting them.
            Registry.SetValue(path, "Data", "");
            Registry.SetValue(path, "Signature", "");
        }

        private void SavePurchase(Purchase purchase)
        {
            string path = "HKEY_CURRENT_USER\\SOFTWARE\\Hindsight Labs LLC\\Paprika Recipe Manager";
            Registry.SetValue(path, "Data", Crypto.Encrypt(purchase.Data, "Purchase Data"));
            Registry.SetValue(path, "Signature", Crypto.Encrypt(purchase.Signature, "Purchase Signature"));
        }

        /// <summary>
        /// Verifies before saving, so an invalid purchase returns false and leaves the registry and
        /// version state untouched.
        /// </summary>
        public bool ProcessPurchase(Purchase purchase)
        {
            if (VerifyPurchase(purchase))
            {
                SavePurchase(purchase);

                SetFullVersion(true);
                Messenger.Default.Send(new PurchaseCompleted());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any failed check rejects the purchase: refunded, disabled, a different product id, a
        /// license bound to another install id, or a bad signature over the raw Data text.
        /// </summary>
        private bool VerifyPurchase(Purchase purchase)
        {
            if (purchase.Details.Refunded)
            {
                return false;
            }
            if (purchase.Details.Disabled)
            {
                return false;
            }
            if (purchase.Details.ProductId != WINDOWS_VERSION)
            {
                return false;
            }
            string uid = Computer.GetInstallUid();
            if (purchase.Details.InstallUid != uid)
            {
                return false;
            }
            if (!VerifySignature(purchase.Data, purchase.Signature))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks an RSA-PSS signature (SHA-256 with MGF1) over the UTF-8 bytes of data, using a
        /// base64-encoded DER public key. Any parse or crypto error counts as invalid.
        /// </summary>
        private bool VerifySignature(string data, string signature)
        {
            try
            {
                string publicKey = GetPublicKey();

                RsaKeyParameters rsaKeyParameters = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
                ISigner signer = SignerUtilities.GetSigner("SHA-256withRSAandMGF1");
                signer.Init(false, rsaKeyParameters);

                byte[] content = System.Text.Encoding.UTF8.GetBytes(data);
                signer.BlockUpdate(content, 0, content.Length);
                return signer.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The public key is stored encrypted and decrypted on each call; versionByte selects which
        /// embedded key is used.
        /// </summary>
        private string GetPublicKey()
        {
            int versionByte = 0;
            switch (versionByte)
            {
                case 0:
                    return Crypto.Decrypt("/bfuSaS1jxWUtEzzst6HXoMMR2ATcQNezhNcbFS0STL7/Klq2GtwPuXhp2IFc9EmDU58liFGof7CyRwjYwr3JbQ2oeRqQCdQrMSO/aKdCwRqfCyootk+fxQ+Ty+HmQ0Wq1keb28eHrn5c2/6FoWUVe+x/s2Xy7+41cmyaoPpiSgVoFAW90Er47rSdQQqojetPzezl0KCe9xQRs83MKCeE4cGcnbRGUn5O1TLlZW21OOnKDMPpLd15OClJJK/2Job5EeCu/k6c3Wzb06ie0sqAtERxMci6Mo98nIJeST4fH8MvfacCepVwjI2OvJVc14IH78ljLjMmS19XuRXRWUzthIPd7DNvTD4ihKatWonch9az63jFGm4qrywDx3peOebhcmmy9h2sbkwkd6ybV9f/MdsuJNllfvbcHXyx1EtKm1KbG48pDu3998McAIxyeEx1/oObackmkq4mO6kMQypVyik2VbsHcHtQ/2xeNmaRzghrolBDOwjtYN6Xi3QPblAJEQuPCVqrnDG5wlbjCIQ40WC0TGXyYiWRrqNwZnOm6tyV4HAS1hf2aIVHqpCZdgr", "Signature Verification");
                default:
                    return Crypto.Decrypt("rRy3YDxN3DPXpiHACgZaTqOkGdXEmZEivhXjrItTRvR3Uywik84Oa/J28WkcvYxCmZNn3snGHS7kT78HD9pzvmizROdCUWk0yAfXdLIluuuhs61veui4RXU8sW+wdjkDzE5UFQzYWDksOr1hfkq4oYxrFonAd+EsH8JGw5jyLcyZzlGL7q0kTfkJp7Bdn5UCVrH9IBoQ1I9NJQJKx0ri06eM0CdrSOBhQuZ6Y7omqGtYFMoGCAa9pj4TKvsyMe+9nTYhwNu5XP1hXziVmcK779wjB/V3LdA8BptCdhLlW9HxTEsIIr4paeSBSTjKow5uGSxhsvsziu1QiVf9u8U6fOG1cgP6vh54kyva9czrQudPXL0iV0buPtpxO04pyQYEURuoU46LPc97udnUTin2VbfTpJk9KqzMfELTabsp66nVi0gxFU+q" +
                        "XdhWCM3hDgqNmv6TNUrXTgiBsgR3/cKFTMtBAgeRoskmdIPxi2t654iZ8+EJteqOPO7s9bZI2AUIEyXGjChrqd8NvdnSEW4fe+3rtpSM2Q+xNQQx6Mq+IW0T7epsx3xv7lAe8RpXXRzs", "Signature Verification");
            }
        }
    }
}
