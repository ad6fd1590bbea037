using System;
using System.Collections.Generic;
using System.Linq;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop.Fiscal
{
    public sealed class A1BoxDefinition
    {
        public string Code { get; set; }
        public string Section { get; set; }
        public string Name { get; set; }
        public A1BoxKind Kind { get; set; }
        public A1Side Side { get; set; }
        public int ExpectedSign { get; set; }
        public string? ParentCode { get; set; }
        public List<string> Children { get; set; } = new List<string>();
        public HashSet<string> AllowedSources { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsTotal => Kind == A1BoxKind.Total;

        /// <summary>
        /// Totals, and box 10.5 whose sources are replaced, are never mappable.
        /// </summary>
        public bool IsMappable =>
            Kind == A1BoxKind.Detail && AllowedSources.Contains("QB_ACCOUNT");

        public string Label => Code + " — " + Name;

        // Formula legible "1.1 + 1.2 - 5.1" usada por la UI y la exportacion.
        public string Formula
        {
            get
            {
                if (!IsTotal)
                {
                    return string.Empty;
                }
                var parts = new List<string>();
                for (int i = 0; i < Children.Count; i++)
                {
                    int sign = ChildSign(Children[i]);
                    // The first child gets no leading "+" and only "- " when negative. Children
                    // {"1","2","3","4","-5"} render as "1 + 2 + 3 + 4 - 5". Detail boxes return an
                    // empty string.
                    string op = i == 0 ? (sign < 0 ? "- " : string.Empty) : (sign < 0 ? " - " : " + ");
                    parts.Add(op + ChildCode(Children[i]));
                }
                return string.Concat(parts);
            }
        }

        // Un hijo de un total se referencia como "code" (suma) o "-code" (resta).
        public static string ChildCode(string child) => (child ?? string.Empty).TrimStart('-');

        /// <summary>
        /// A null child counts as +1. ChildCode strips every leading '-', so "--5" still names 5
        /// while its sign is -1.
        /// </summary>
        public static int ChildSign(string child) =>
            (child ?? string.Empty).StartsWith("-", StringComparison.Ordinal) ? -1 : 1;

        // Los montos presentados se convierten desde y hacia el neto contable
        // (deudor positivo) segun el lado normal de la casilla.
        public decimal FromNetDebit(decimal netDebit) =>
            Side == A1Side.Debit ? netDebit : -netDebit;

        /// <summary>
        /// This is the inverse of FromNetDebit: on a credit-side box a presented 500 becomes net
        /// debit -500, and applying both returns the starting amount.
        /// </summary>
        public decimal ToNetDebit(decimal presented) =>
            Side == A1Side.Debit ? presented : -presented;
    }

    public sealed class A1CatalogVersion
    {
        public string Version { get; set; }
        public List<A1BoxDefinition> Boxes { get; set; } = new List<A1BoxDefinition>();

        // Casilla del bloque Patrimonio donde aparece el resultado del ejercicio.
        public string CurrentYearResultBox { get; set; }
        // Ejercicio fiscal a partir del cual esta version aplica.
        public int EffectiveFromYear { get; set; }
        public string SourceNote { get; set; }
        // Si la estructura corresponde a la plantilla oficial verificada.
        public bool Verified { get; set; }

        // Formulario al que pertenecen estas casillas.
        public string FormCode { get; set; } = "A1";

        // Ámbito de cuentas del formulario: Balance General (A-1: activos,
        // pasivos y patrimonio) o Profit and Loss (A-3: ingresos y gastos).
        public AnnexAccountScope AccountScope { get; set; } = AnnexAccountScope.BalanceSheet;

        /// <summary>
        /// The requested code is trimmed and compared ignoring case. A null code is treated as
        /// empty.
        /// </summary>
        public A1BoxDefinition? Find(string code) =>
            Boxes.FirstOrDefault(b => string.Equals(b.Code, (code ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

        public IEnumerable<A1BoxDefinition> MappableBoxes => Boxes.Where(b => b.IsMappable);

        // Formulario de Balance General.
        public bool IsBalanceSheet => FormCode == "A1";

        // Segun el ambito, cuenta solo saldos de Balance General o solo ingresos y gastos.
        public bool InScope(A1LedgerAccount account)
        {
            // Null and non-posting accounts are never in scope, whatever the form.
            if (account == null || A1AccountTypes.IsNonPosting(account.AccountType))
            {
                return false;
            }
            return AccountScope == AnnexAccountScope.ProfitAndLoss
                ? account.IsProfitAndLoss
                : !account.IsProfitAndLoss;
        }
    }

    // Catalogo de casillas del Anexo A-1 (balance a detalle) del IR-2.
    public static class A1Catalog
    {
        public const string Version2018 = "A1-2018";
        public const string Version2026 = "A1-2026";
        public const string CurrentYearResultBox = "10.5";
        public const string AssetsTotalBox = "6";
        public const string LiabilitiesAndEquityTotalBox = "11";

        // Versiones del catálogo disponibles.
        public static IReadOnlyList<A1CatalogVersion> All => Versions;

        // Versión vigente para un ejercicio fiscal de un formulario concreto: la de
        // mayor año de vigencia que no supera el ejercicio pedido dentro de ese mismo
        // formulario; null si no hay ninguna.
        public static A1CatalogVersion ForYear(int fiscalYear, string formCode = "A1")
        {
            string form = AnnexForms.Normalize(formCode);
            A1CatalogVersion? version = Versions
                .Where(v => v.FormCode == form && v.EffectiveFromYear <= fiscalYear)
                .OrderByDescending(v => v.EffectiveFromYear)
                .FirstOrDefault();
            // The ! only silences the nullable warning: with no version for the form, or a year
            // before every EffectiveFromYear, null is returned. When the form resolves to A1,
            // years 2018 to 2024 get A1-2018 and 2025 onward get A1-2026.
            return version!;
        }

        public static A1CatalogVersion? ByVersion(string version) =>
            Versions.FirstOrDefault(v => string.Equals(v.Version, version, StringComparison.OrdinalIgnoreCase));

        public static readonly string[] LoanBoxes = { "7.1", "8.1", "8.2", "8.3", "8.4", "8.5", "8.6", "8.7", "8.8" };

        public static bool IsInventoryBox(string code) => InventoryBoxes.Contains(code);
        public static bool IsFixedAssetBox(string code) =>
            FixedAssetCostBoxes.Contains(code) || AccumulatedDepreciationBoxes.Contains(code);
        public static bool IsLoanBox(string code) => LoanBoxes.Contains(code);

        public static readonly string[] InventoryBoxes = { "1.5", "1.6", "1.7", "1.8", "1.9" };
        public static readonly string[] FixedAssetCostBoxes =
        { "2.1", "2.2", "2.3", "2.4", "2.5", "2.6", "2.7" };
        public static readonly string[] AccumulatedDepreciationBoxes = { "5.1", "5.2", "5.3", "5.4" };

        /// <summary>
        /// List order decides ties. ByVersion returns the first version with a given name, and
        /// ForYear keeps this order among versions with equal EffectiveFromYear because
        /// OrderByDescending is stable.
        /// </summary>
        private static readonly List<A1CatalogVersion> Versions = new List<A1CatalogVersion>
        {
            Build2018(),
            Build2026(),
            B1Catalog.Build(),
            B1Catalog.Build2026(),
        };

        private static A1CatalogVersion Build2026()
        {
            // Build2026 starts from its own fresh Build2018 result, so changing these boxes never
            // alters the 2018 version held in Versions.
            A1CatalogVersion version = Build2018();
            version.Version = Version2026;
            version.EffectiveFromYear = 2025;
            version.Verified = true;
            version.SourceNote = "Cotejado con la plantilla oficial IR-2, Vers. 2026 (hoja A-1): casillas y fórmulas de totales.";

            // Casilla 5 pasa a provisiones para riesgos y gastos, de lado acreedor.
            foreach (A1BoxDefinition box in version.Boxes.Where(b => b.ParentCode == "5" || b.Code == "5"))
            {
                box.Section = "Provisiones para riesgos y gastos";
                box.Side = A1Side.Credit;
                box.ExpectedSign = 1;
            }
            // Box 5 always exists because Build2018 created it. The new name applies only to the
            // total, not to 5.1 to 5.7.
            version.Find("5")!.Name = "Total provisiones para riesgos y gastos";

            // Total activos: 1+2+3+4-5.
            version.Find("6")!.Children = new List<string> { "1", "2", "3", "4", "-5" };
            return version;
        }

        // Estructura del formato 2018.
        private static A1CatalogVersion Build2018()
        {
            var version = new A1CatalogVersion
            {
                Version = Version2018,
                FormCode = "A1",
                AccountScope = AnnexAccountScope.BalanceSheet,
                CurrentYearResultBox = CurrentYearResultBox,
                EffectiveFromYear = 2018,
                SourceNote = "Estructura del Anexo A-1 del IR-2 (formato 2018). Verifique la plantilla DGII del ejercicio antes de presentar.",
            };

            // The boxes given INVENTORY_AUX are exactly InventoryBoxes. Those given
            // FIXED_ASSET_AUX are exactly FixedAssetCostBoxes plus AccumulatedDepreciationBoxes.
            // Keep those arrays in step when box codes change.
            const string inventory = "INVENTORY_AUX";
            const string fixedAssets = "FIXED_ASSET_AUX";

            Section(version, "1", "Activos corrientes", "Total activos corrientes", A1Side.Debit, +1,
                D("1.1", "Caja y bancos"),
                D("1.2", "Cuentas por cobrar a clientes"),
                D("1.3", "Cuentas por cobrar a relacionados"),
                D("1.4", "Otras cuentas por cobrar"),
                D("1.5", "Inventario de mercancías / productos terminados", inventory),
                D("1.6", "Inventario de materia prima", inventory),
                D("1.7", "Inventario de productos en proceso", inventory),
                D("1.8", "Otros inventarios", inventory),
                D("1.9", "Mercancías en tránsito", inventory),
                D("1.10", "Gastos pagados por adelantado"),
                D("1.11", "Otros activos corrientes"),
                D("1.12", "Dividendos a cuenta entregados"));

            Section(version, "2", "Activos fijos", "Total activos fijos (costo y revaluación, antes de depreciación)", A1Side.Debit, +1,
                D("2.1", "Edificaciones categoría I", fixedAssets),
                D("2.2", "Edificaciones agropecuarias categoría I", fixedAssets),
                D("2.3", "Automóviles y equipos categoría II", fixedAssets),
                D("2.4", "Otros activos depreciables categoría III", fixedAssets),
                D("2.5", "Activos no depreciables, incluidos terrenos urbanos", fixedAssets),
                D("2.6", "Activos no depreciables, incluidos terrenos rurales", fixedAssets),
                D("2.7", "Revaluación de activos", fixedAssets));

            Section(version, "3", "Inversiones", "Total inversiones", A1Side.Debit, +1,
                D("3.1", "Depósitos"),
                D("3.2", "Acciones"),
                D("3.3", "Otras inversiones"));

            Section(version, "4", "Otros activos", "Total otros activos", A1Side.Debit, +1,
                D("4.1", "Otros activos no amortizables"),
                D("4.2", "ISR diferido o anticipado"),
                D("4.3", "Otros activos amortizables"));

            Section(version, "5", "Cuentas que reducen activos", "Total cuentas que reducen activos", A1Side.Debit, -1,
                D("5.1", "Depreciación acumulada categoría I", fixedAssets),
                D("5.2", "Depreciación acumulada edificaciones agropecuarias", fixedAssets),
                D("5.3", "Depreciación acumulada categoría II", fixedAssets),
                D("5.4", "Depreciación acumulada categoría III", fixedAssets),
                D("5.5", "Provisión de cuentas incobrables"),
                D("5.6", "Provisión de inventario"),
                D("5.7", "Otras provisiones"));

            Total(version, "6", "Total activos", "Total activos", A1Side.Debit,
                "1", "2", "3", "4", "5");

            Section(version, "7", "Pasivos corrientes", "Total pasivos corrientes", A1Side.Credit, +1,
                D("7.1", "Préstamos"),
                D("7.2", "Cuentas por pagar"),
                D("7.3", "Impuestos por pagar"),
                D("7.4", "Otras cuentas por pagar"),
                D("7.5", "Cobros anticipados"),
                D("7.6", "Aportes para futura capitalización"));

            Section(version, "8", "Pasivos a largo plazo", "Total pasivos a largo plazo", A1Side.Credit, +1,
                D("8.1", "Préstamos hipotecarios"),
                D("8.2", "Préstamos comerciales con instituciones financieras locales"),
                D("8.3", "Préstamos comerciales con instituciones financieras del exterior"),
                D("8.4", "Préstamos con relacionadas locales"),
                D("8.5", "Préstamos con relacionadas del exterior"),
                D("8.6", "Préstamos con entidades de regímenes especiales"),
                D("8.7", "Préstamos con organismos internacionales"),
                D("8.8", "Préstamos con accionistas"));

            // Box 9 is a standalone detail with no ParentCode and no section total. It is listed
            // directly as a child of 11 and stays mappable.
            A1BoxDefinition otherLiabilities = D("9", "Otros pasivos");
            otherLiabilities.Section = "Otros pasivos";
            otherLiabilities.Side = A1Side.Credit;
            otherLiabilities.ExpectedSign = +1;
            version.Boxes.Add(otherLiabilities);

            Section(version, "10", "Patrimonio", "Total patrimonio", A1Side.Credit, +1,
                D("10.1", "Capital suscrito y pagado"),
                D("10.2", "Reserva legal"),
                D("10.3", "Superávit por revaluación"),
                D("10.4", "Resultados de ejercicios anteriores"),
                D(CurrentYearResultBox, "Resultado del ejercicio actual"),
                D("10.6", "Otras reservas"));

            Total(version, LiabilitiesAndEquityTotalBox, "Total pasivo y patrimonio", "Total pasivo y patrimonio", A1Side.Credit,
                "7", "8", "9", "10");

            // These overrides must follow the Section calls, which set ExpectedSign +1 on every
            // detail of 10.
            version.Find("10.4")!.ExpectedSign = 0; // Resultados de ejercicios anteriores: puede ser positivo o negativo
            A1BoxDefinition result = version.Find(CurrentYearResultBox)!;
            result.ExpectedSign = 0; // el resultado puede ser ganancia o pérdida
            // Clearing the sources drops QB_ACCOUNT from 10.5, so IsMappable is false and no
            // ledger account can be mapped there. It takes only the current-year result and
            // presentation adjustments.
            result.AllowedSources.Clear();
            result.AllowedSources.Add("CURRENT_YEAR_RESULT");
            result.AllowedSources.Add("PRESENTATION_ADJUSTMENT");

            return version;
        }

        internal static A1BoxDefinition D(string code, string name, params string[] extraSources)
        {
            // Every detail accepts ledger accounts and presentation adjustments. Extra sources are
            // added on top, and the case-insensitive set ignores repeats.
            var box = new A1BoxDefinition { Code = code, Name = name, Kind = A1BoxKind.Detail };
            box.AllowedSources.Add("QB_ACCOUNT");
            box.AllowedSources.Add("PRESENTATION_ADJUSTMENT");
            foreach (string s in extraSources)
            {
                box.AllowedSources.Add(s);
            }
            return box;
        }

        /// <summary>
        /// Details are added before their total and take the caller's section, side, sign and
        /// ParentCode, overwriting anything set earlier. The total lists the children in the given
        /// order, all added, and has no ParentCode itself.
        /// </summary>
        internal static void Section(A1CatalogVersion v, string totalCode, string section, string totalName, A1Side side, int expectedSign, params A1BoxDefinition[] details)
        {
            foreach (A1BoxDefinition d in details)
            {
                d.Section = section;
                d.Side = side;
                d.ExpectedSign = expectedSign;
                d.ParentCode = totalCode;
                v.Boxes.Add(d);
            }
            v.Boxes.Add(new A1BoxDefinition
            {
                Code = totalCode,
                Section = section,
                Name = totalName,
                Kind = A1BoxKind.Total,
                Side = side,
                ExpectedSign = expectedSign,
                Children = details.Select(d => d.Code).ToList(),
            });
        }

        /// <summary>
        /// Grand totals get ExpectedSign 0, the value this file uses for boxes that may be positive
        /// or negative. Children are kept as given, so a "-" prefix shows as a subtraction in
        /// Formula.
        /// </summary>
        internal static void Total(A1CatalogVersion v, string code, string section, string name, A1Side side, params string[] children)
        {
            v.Boxes.Add(new A1BoxDefinition
            {
                Code = code,
                Section = section,
                Name = name,
                Kind = A1BoxKind.Total,
                Side = side,
                ExpectedSign = 0,
                Children = children.ToList(),
            });
        }
    }
}
