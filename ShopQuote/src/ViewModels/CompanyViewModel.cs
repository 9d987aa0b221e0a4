/*
 * Loads the company settings and stored logo from the shop database into bindable fields, lets the
 * user edit them, and writes them back through explicit commands. Logo upload, logo removal and
 * save each persist to the database first and then update the screen, and any ShopDataException
 * becomes a red status message rather than escaping. SetLogo owns the single preview bitmap: it
 * disposes the old one before decoding the next. SetStatus is the one place that sets the status
 * text, the error flag and HasStatus together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using ShopQuote.Services;

namespace ShopQuote.ViewModels
{
    /// <summary>
    /// Company settings: shop identity, logo, and the defaults. A saved quote keeps its own
    /// three numbers, so editing these changes nothing on a quote until that quote is refreshed.
    /// </summary>
    public partial class CompanyViewModel : ViewModelBase
    {
        /// <summary>
        /// The math lines, public so any screen can show the identical text.
        /// </summary>
        public static readonly string[] MathBulletLines = new string[]
        {
            "• Machine/Process Hourly Rates = assigned Shop Rate x (1 + Shop Overhead%).",
            "• Example: a machine or process assigned a Shop Rate of $100/hr at 20% Shop Overhead bills at an internal COST of $120.00/HR.",
            "• Sell price = COST ÷ (1 - Default Margin).",
            "• Example: our above hourly COST of $120/hr sells at $184.62",
        };

        /// <summary>
        /// Exposes the same static array as a read-only list, so bindings show exactly the shared
        /// lines.
        /// </summary>
        public IReadOnlyList<string> MathBullets => MathBulletLines;

        private readonly ShopDatabase _database;
        private readonly IUserFiles _files;
        /// <summary>
        /// Called only after SaveCompany succeeds, so the caller reacts to a real save and never to
        /// a failed or rejected one.
        /// </summary>
        private readonly Action _onSaved;
        /// <summary>
        /// Owned here and disposed in SetLogo each time it is replaced; LogoPreview only reads it.
        /// </summary>
        private Bitmap? _logoPreview;

        public CompanyViewModel(ShopDatabase database, IUserFiles files, Action onSaved)
        {
            _database = database;
            _files = files;
            _onSaved = onSaved;

            // Null address, phone and email become empty strings so the text boxes bind to
            // non-null values; the shop name is copied as stored.
            CompanySettings company = database.GetCompany();
            ShopName = company.ShopName;
            Address = company.Address ?? "";
            Phone = company.Phone ?? "";
            Email = company.Email ?? "";
            OverheadPercent = company.OverheadPercent;
            MarginPercent = company.DefaultMarginPercent;
            QuoteValidDays = company.QuoteValidDays;
            DatabasePath = database.FilePath;
            SetLogo(database.GetLogo());
        }

        [ObservableProperty] private string shopName = "";
        [ObservableProperty] private string address = "";
        [ObservableProperty] private string phone = "";
        [ObservableProperty] private string email = "";
        [ObservableProperty] private decimal? overheadPercent;
        [ObservableProperty] private decimal? marginPercent;
        [ObservableProperty] private decimal? quoteValidDays;
        [ObservableProperty] private string databasePath = "";
        [ObservableProperty] private string statusMessage = "";
        [ObservableProperty] private bool statusIsError;
        [ObservableProperty] private bool hasStatus;
        [ObservableProperty] private bool hasLogo;

        /// <summary>
        /// Computed from the private field rather than generated, so SetLogo raises its change
        /// notification by hand.
        /// </summary>
        public Bitmap? LogoPreview => _logoPreview;

        [RelayCommand]
        private async Task UploadLogoAsync()
        {
            try
            {
                // A null result returns at once and leaves the current logo and status message
                // unchanged.
                byte[]? bytes = await _files.PickImageAsync();
                if (bytes == null)
                {
                    return;
                }
                // The leading signature bytes are checked, then the whole image is decoded, so a
                // damaged file is refused before it is stored.
                if (!IsPngOrJpeg(bytes) || Decode(bytes) is not { } decoded)
                {
                    SetStatus("Use a PNG or JPEG logo.", isError: true);
                    return;
                }
                // The decoded bitmap only proves the file is readable; SetLogo decodes the bytes
                // again for the preview it keeps.
                decoded.Dispose();
                // The database is written before the preview changes, so if SaveLogo throws, the
                // old logo stays on screen next to the error.
                _database.SaveLogo(bytes);
                SetLogo(bytes);
                SetStatus("Logo saved. It prints at the top of every customer PDF.", isError: false);
            }
            catch (ShopDataException ex)
            {
                SetStatus(ex.Message, isError: true);
            }
        }

        [RelayCommand]
        private void RemoveLogo()
        {
            try
            {
                // Saving null clears the stored logo; SetLogo(null) then disposes the preview and
                // sets HasLogo to false.
                _database.SaveLogo(null);
                SetLogo(null);
                SetStatus("Logo removed.", isError: false);
            }
            catch (ShopDataException ex)
            {
                SetStatus(ex.Message, isError: true);
            }
        }

        [RelayCommand] private void Save()
        {
            // Each of the three numbers must be filled in before any other check, because the
            // generated properties allow null when a box is empty.
            if (OverheadPercent == null || MarginPercent == null || QuoteValidDays == null)
            {
                SetStatus("Enter an overhead percent, a default margin, and how many days a quote stays valid.", isError: true);
                return;
            }
            // Rejects fractions such as 30.5, since 30.5 differs from its truncation 30; a value
            // of 30 passes and is later stored as the int 30.
            if (QuoteValidDays.Value != decimal.Truncate(QuoteValidDays.Value))
            {
                SetStatus("Quote valid for days is a whole number.", isError: true);
                return;
            }
            try
            {
                _database.SaveCompany(new CompanySettings
                {
                    ShopName = ShopName,
                    Address = Address,
                    Phone = Phone,
                    Email = Email,
                    OverheadPercent = OverheadPercent.Value,
                    DefaultMarginPercent = MarginPercent.Value,
                    QuoteValidDays = (int)decimal.Truncate(QuoteValidDays.Value),
                });
                // Runs only when SaveCompany did not throw, and runs before the success message is
                // shown.
                _onSaved();
                SetStatus(
                    "Saved. New quotes use these defaults. A saved quote keeps its own percents and duration until you refresh that quote.",
                    isError: false);
            }
            catch (ShopDataException ex)
            {
                SetStatus(ex.Message, isError: true);
            }
        }

        private void SetLogo(byte[]? bytes)
        {
            // Frees the previous bitmap before it is replaced, so repeated uploads do not keep old
            // images alive.
            _logoPreview?.Dispose();
            _logoPreview = null;
            if (bytes != null && bytes.Length > 0)
            {
                // A stored logo that does not decode shows no preview, so the screen still opens
                // and Remove logo can clear it.
                _logoPreview = Decode(bytes);
            }
            // Follows the bytes and not the decode result, so a stored logo that cannot be shown
            // still counts as present.
            HasLogo = bytes != null && bytes.Length > 0;
            OnPropertyChanged(nameof(LogoPreview));
        }

        /// <summary>
        /// Returns null when the bitmap constructor throws ArgumentException; any other exception
        /// from the constructor reaches the caller.
        /// </summary>
        private static Bitmap? Decode(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static bool IsPngOrJpeg(byte[] bytes)
        {
            // Only compares leading bytes, which is cheap. PNG needs at least 8 bytes and JPEG at
            // least 3, so short files are refused before any index is read.
            bool png = bytes.Length >= 8
                && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            bool jpeg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
            return png || jpeg;
        }

        private void SetStatus(string message, bool isError)
        {
            StatusMessage = message;
            StatusIsError = isError;
            // A blank or whitespace message hides the status area while still clearing the error
            // flag.
            HasStatus = !string.IsNullOrWhiteSpace(message);
        }
    }
}
