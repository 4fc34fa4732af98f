namespace DataEngineer.Core;

/// <summary>
/// A single step in the user-configurable amount priority chain. Each step names the
/// strategy used to pick the canonical amount of an invoice. A custom label, when set,
/// overrides the built-in title.
/// </summary>
    public sealed class AmountPriorityStep
    {
        /// <summary>Disambiguation strategy for this step.</summary>
        public AmountPriorityKind Kind
        {
            get;
            set;
        }

        /// <summary>Turkish title; the custom label wins when it is set.</summary>
        public string TitleTr => !string.IsNullOrWhiteSpace(CustomLabel) ? CustomLabel.Trim() : Kind switch
        {
            AmountPriorityKind.MalHizmetTutari => "Mal Hizmet Tutarı",
            AmountPriorityKind.UrunHizmetTutari => "Ürün hizmet tutarı",
            AmountPriorityKind.ToplamTutar => "Toplam tutar",
            AmountPriorityKind.KdvsizMatrah => "KDV'siz matrah",
            AmountPriorityKind.LinesExcludingUnitPrice => "Birim fiyat hariç kalemler",
            AmountPriorityKind.LinesIncludingUnitPrice => "Birim fiyat dahil kalemler",
            AmountPriorityKind.Custom => CustomLabel.Trim(),
            _ => Kind.ToString(),
        };

        /// <summary>English title; the custom label wins when it is set.</summary>
        public string TitleEn => !string.IsNullOrWhiteSpace(CustomLabel) ? CustomLabel.Trim() : Kind switch
        {
            AmountPriorityKind.MalHizmetTutari => "Goods/services amount",
            AmountPriorityKind.UrunHizmetTutari => "Product/service total",
            AmountPriorityKind.ToplamTutar => "Grand total",
            AmountPriorityKind.KdvsizMatrah => "VAT-exclusive base",
            AmountPriorityKind.LinesExcludingUnitPrice => "Line items excl. unit price",
            AmountPriorityKind.LinesIncludingUnitPrice => "Line items incl. unit price",
            AmountPriorityKind.Custom => CustomLabel.Trim(),
            _ => Kind.ToString(),
        };

        /// <summary>
        /// Picks between the two titles by UI language. Both titles already return the trimmed
        /// custom label when it is not blank, so a custom label shows the same in either language.
        /// </summary>
        public string Title => UiLang.T(TitleTr, TitleEn);

        /// <summary>
        /// Only the Kind decides this. A built-in kind with a custom label still returns false,
        /// even though its title is replaced.
        /// </summary>
        public bool IsCustom => Kind == AmountPriorityKind.Custom;

        /// <summary>
        /// Returns the localized title, so a list or combo box bound to steps shows the same text
        /// as Title.
        /// </summary>
        public override string ToString() => Title;

        /// <summary>Whether this step is active in the chain.</summary>
        public bool Enabled
        {
            // New steps start enabled, so a step added to the chain takes part until it is
            // switched off.
            get;
            set;
        } = true;

        /// <summary>User-defined label that replaces the built-in title when not blank.</summary>
        public string CustomLabel
        {
            // A null label is not guarded. The title getters would throw on Trim when Kind is
            // Custom.
            get;
            set;
        } = "";
    }
