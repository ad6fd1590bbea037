using System.Collections.Generic;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Detalle del servicio adquirido (casilla 6 del 609) con su tipo de servicio (casilla 5)
    /// y la casilla del IR-17 que se sugiere para su ISR retenido.</summary>
    public sealed class F609Detail
    {
        public int Service { get; set; }
        public int Ir17Box { get; set; }
    }

    /// <summary>
    /// Códigos del Formato 609 (Norma 07-2018): países de destino (ISO 3166-1 alfa-2),
    /// tipo y detalle del servicio adquirido, casillas del IR-17 de los pagos al exterior,
    /// y la limpieza de los textos que van al TXT.
    /// </summary>
    public static class F609Catalog
    {
        /// <summary>Casillas del IR-17 de los pagos al exterior: intereses a no residentes (6 a 9),
        /// remesas (10) y, desde julio 2026 (Ley 30-26), regalías (22), software, publicidad en
        /// línea y almacenamiento (23) y remesas mayores a RD$1,000 millones (24).</summary>
        public static readonly IList<int> Ir17Boxes = new[] { 6, 7, 8, 9, 10, 22, 23, 24 };

        /// <summary>
        /// Detalle del servicio → casilla sugerida del IR-17. La decena es el tipo de servicio:
        /// 1 gastos de personal, 2 trabajos, suministros y servicios, 3 arrendamientos,
        /// 4 activos fijos, 5 representación, 6 financieros, 7 seguros, 8 regalías e intangibles.
        /// </summary>
        private static readonly Dictionary<int, int> DetailBoxes = new Dictionary<int, int>
        {
            [11] = 10, // Sueldos y salarios
            [12] = 10, // Otros gastos de personal
            [21] = 10, // Honorarios por servicios profesionales
            [22] = 10, // Asistencia técnica y consultoría
            [23] = 10, // Seguridad, mensajería, transporte y otros servicios
            [24] = 23, // Almacenamiento de datos y servicios en la nube
            [25] = 10, // Otros gastos por trabajos, suministros y servicios
            [31] = 10, // Arrendamiento de inmuebles
            [32] = 10, // Otros arrendamientos
            [41] = 10, // Reparaciones de activos fijos
            [42] = 10, // Mantenimiento de activos fijos
            [51] = 10, // Relaciones públicas
            [52] = 10, // Publicidad (la publicidad en línea va en la 23 desde julio 2026)
            [53] = 10, // Viajes
            [54] = 10, // Promociones
            [55] = 10, // Otros gastos de representación
            [61] = 6,  // Intereses a personas jurídicas o entidades no residentes
            [62] = 8,  // Intereses a personas físicas no residentes
            [63] = 10, // Otros gastos financieros
            [71] = 10, // Primas de seguros
            [81] = 22, // Regalías y derechos (marcas, patentes, derechos de autor)
            [82] = 23, // Licencias de software
            [83] = 10  // Otros intangibles
        };

        private static readonly Dictionary<string, string> Countries = new Dictionary<string, string>
        {
            { "AD", "Andorra" }, { "AE", "Emiratos Árabes Unidos" }, { "AF", "Afganistán" },
            { "AG", "Antigua y Barbuda" }, { "AI", "Anguila" }, { "AL", "Albania" }, { "AM", "Armenia" },
            { "AO", "Angola" }, { "AQ", "Antártida" }, { "AR", "Argentina" }, { "AS", "Samoa Estadounidense" },
            { "AT", "Austria" }, { "AU", "Australia" }, { "AW", "Aruba" }, { "AX", "Islas Äland" },
            { "AZ", "Azerbaiyán" }, { "BA", "Bosnia y Herzegovina" }, { "BB", "Barbados" }, { "BD", "Bangladés" },
            { "BE", "Bélgica" }, { "BF", "Burquina Faso" }, { "BG", "Bulgaria" }, { "BH", "Baréin" },
            { "BI", "Burundi" }, { "BJ", "Benín" }, { "BL", "San Bartolomé" }, { "BM", "Islas Bermudas" },
            { "BN", "Brunei Darussalam" }, { "BO", "Bolivia, Estado plurinacional de" },
            { "BQ", "Islas BES (Caribe Neerlandés)" }, { "BR", "Brasil" }, { "BS", "Bahamas" }, { "BT", "Bután" },
            { "BV", "Isla Bouvet" }, { "BW", "Botsuana" }, { "BY", "Bielorrusia" }, { "BZ", "Belice" },
            { "CA", "Canadá" }, { "CC", "Islas Cocos (Keeling)" }, { "CD", "Congo, República Democrática del" },
            { "CF", "República Centroafricana" }, { "CG", "Congo" }, { "CH", "Suiza" }, { "CI", "Costa de Marfíl" },
            { "CK", "Islas Cook" }, { "CL", "Chile" }, { "CM", "Camerún" }, { "CN", "China" }, { "CO", "Colombia" },
            { "CR", "Costa Rica" }, { "CU", "Cuba" }, { "CV", "Cabo Verde" }, { "CW", "Curazao" },
            { "CX", "Isla de Navidad" }, { "CY", "Chipre" }, { "CZ", "Chequia" }, { "DE", "Alemania" },
            { "DJ", "Yibuti" }, { "DK", "Dinamarca" }, { "DM", "Dominica" }, { "DO", "República Dominicana" },
            { "DZ", "Algeria" }, { "EC", "Ecuador" }, { "EE", "Estonia" }, { "EG", "Egipto" },
            { "EH", "Sahara Occidental" }, { "ER", "Eritrea" }, { "ES", "España" }, { "ET", "Etiopía" },
            { "FI", "Finlandia" }, { "FJ", "Fiyi" }, { "FK", "Islas Falkland (Malvinas)" },
            { "FM", "Micronesia, Estados Federados de" }, { "FO", "Islas Feroe" }, { "FR", "Francia" },
            { "GA", "Gabón" }, { "GB", "Reino Unido" }, { "GD", "Granada" }, { "GE", "Georgia" },
            { "GF", "Guayana Francesa" }, { "GG", "Guernsey" }, { "GH", "Ghana" }, { "GI", "Gibraltar" },
            { "GL", "Groenlandia" }, { "GM", "Gambia" }, { "GN", "Guinea" }, { "GP", "Guadalupe" },
            { "GQ", "Guinea Ecuatorial" }, { "GR", "Grecia" }, { "GS", "Islas Georgias del Sur y Sándwich del Sur" },
            { "GT", "Guatemala" }, { "GU", "Guam" }, { "GW", "Guinea-Bisáu" }, { "GY", "Guyana" },
            { "HK", "Hong Kong" }, { "HM", "Islas Heard y McDonald" }, { "HN", "Honduras" }, { "HR", "Croacia" },
            { "HT", "Haití" }, { "HU", "Hungría" }, { "ID", "Indonesia" }, { "IE", "Irlanda" }, { "IL", "Israel" },
            { "IM", "Isla de Man" }, { "IN", "India" }, { "IO", "Territorio Británico del Océano Índico" },
            { "IQ", "Irak" }, { "IR", "Irán, República islámica de" }, { "IS", "Islandia" }, { "IT", "Italia" },
            { "JE", "Jersey" }, { "JM", "Jamaica" }, { "JO", "Jordania" }, { "JP", "Japón" }, { "KE", "Kenia" },
            { "KG", "Kirguistán" }, { "KH", "Camboya" }, { "KI", "Kiribati" }, { "KM", "Comores, Islas" },
            { "KN", "San Cristóbal y Nieves" }, { "KP", "Corea, República Democrática Popular de" },
            { "KR", "Corea, República de" }, { "KW", "Kuwait" }, { "KY", "Islas Caimán" }, { "KZ", "Kazajistán" },
            { "LA", "República Democrática Popular de Lao" }, { "LB", "Líbano" }, { "LC", "Santa Lucía" },
            { "LI", "Liechtenstein" }, { "LK", "Sri Lanka" }, { "LR", "Liberia" }, { "LS", "Lesoto" },
            { "LT", "Lituania" }, { "LU", "Luxemburgo" }, { "LV", "Letonia" }, { "LY", "Libia" },
            { "MA", "Marruecos" }, { "MC", "Mónaco" }, { "MD", "Moldavia, República de" }, { "ME", "Montenegro" },
            { "MF", "San Martín (zona francesa)" }, { "MG", "Madagascar" }, { "MH", "Islas Marshall" },
            { "MK", "Macedonia del Norte" }, { "ML", "Malí" }, { "MM", "Birmania" }, { "MN", "Mongolia" },
            { "MO", "Macao" }, { "MP", "Islas Marianas del Norte" }, { "MQ", "Martinica" }, { "MR", "Mauritania" },
            { "MS", "Montserrat" }, { "MT", "Malta" }, { "MU", "Mauricio" }, { "MV", "Islas Maldivas" },
            { "MW", "Malaui" }, { "MX", "México" }, { "MY", "Malasia" }, { "MZ", "Mozambique" }, { "NA", "Namibia" },
            { "NC", "Nueva Caledonia" }, { "NE", "Niger" }, { "NF", "Isla Norfolk" }, { "NG", "Nigeria" },
            { "NI", "Nicaragua" }, { "NL", "Países Bajos" }, { "NO", "Noruega" }, { "NP", "Nepal" },
            { "NR", "Nauru" }, { "NU", "Niue" }, { "NZ", "Nueva Zelanda" }, { "OM", "Omán" }, { "PA", "Panamá" },
            { "PE", "Perú" }, { "PF", "Polinesia Francesa" }, { "PG", "Papúa Nueva Guinea" }, { "PH", "Filipinas" },
            { "PK", "Pakistán" }, { "PL", "Polonia" }, { "PM", "San Pedro y Miquelon" }, { "PN", "Pitcairn" },
            { "PR", "Puerto Rico" }, { "PS", "Palestina, Estado de" }, { "PT", "Portugal" }, { "PW", "Palaos" },
            { "PY", "Paraguay" }, { "QA", "Catar" }, { "RE", "Reunión" }, { "RO", "Rumanía" }, { "RS", "Serbia" },
            { "RU", "Federación Rusa" }, { "RW", "Ruanda" }, { "SA", "Arabia Saudí" }, { "SB", "Islas Salomón" },
            { "SC", "Seychelles" }, { "SD", "Sudán" }, { "SE", "Suecia" }, { "SG", "Singapur" },
            { "SH", "Santa Elena, Ascensión y Tristán de Acuña" }, { "SI", "Eslovenia" },
            { "SJ", "Svalbard y Jan Mayen" }, { "SK", "Eslovaquia" }, { "SL", "Sierra Leona" },
            { "SM", "San Marino" }, { "SN", "Senegal" }, { "SO", "Somalia" }, { "SR", "Surinám" },
            { "SS", "Sudán del Sur" }, { "ST", "Santo Tomé y Príncipe" }, { "SV", "El Salvador" },
            { "SX", "Isla de San Martín (zona holandsea)" }, { "SY", "República árabe de Siria" },
            { "SZ", "Esuatini" }, { "TC", "Islas Turcas y Caicos" }, { "TD", "Chad" },
            { "TF", "Territorios Franceses del Sur" }, { "TG", "Togo" }, { "TH", "Tailandia" },
            { "TJ", "Tayikistán" }, { "TK", "Tokelau" }, { "TL", "Timor Oriental" }, { "TM", "Turkmenistán" },
            { "TN", "Tunez" }, { "TO", "Tonga" }, { "TR", "Türkiye" }, { "TT", "Trinidad y Tobago" },
            { "TV", "Tuvalu" }, { "TW", "Taiwán, Provincia de China" }, { "TZ", "Tanzania, República unida de" },
            { "UA", "Ucrania" }, { "UG", "Uganda" }, { "UM", "Islas Ultramarinas Menores de Estados Unidos" },
            { "US", "Estados Unidos" }, { "UY", "Uruguay" }, { "UZ", "Uzbekistán" },
            { "VA", "Santa Sede (Ciudad Estado del Vaticano)" }, { "VC", "San Vicente y las Granadinas" },
            { "VE", "Venezuela, República Bolivariana de" }, { "VG", "Islas Vírgenes, Británicas" },
            { "VI", "Islas Vírgenes, de EEUU" }, { "VN", "Vietnam" }, { "VU", "Vanuatu" },
            { "WF", "Wallis y Futuna" }, { "WS", "Samoa" }, { "YE", "Yemen" }, { "YT", "Mayotte" },
            { "ZA", "Sudáfrica" }, { "ZM", "Zambia" }, { "ZW", "Zimbabue" }
        };

        /// <summary>Nombre del país con ese código ISO 3166-1 alfa-2 (en mayúsculas), o null si no está en la lista.</summary>
        public static string Country(string code) =>
            code != null && Countries.TryGetValue(code, out var name) ? name : null;

        /// <summary>Tipo de servicio y casilla sugerida del detalle, o null si el código no existe.</summary>
        public static F609Detail Detail(int code) =>
            DetailBoxes.TryGetValue(code, out var box) ? new F609Detail { Service = code / 10, Ir17Box = box } : null;

        /// <summary>
        /// Las casillas 22 a 24 existen solo en la plantilla de julio 2026; en las anteriores esos
        /// pagos son remesas al exterior (casilla 10).
        /// </summary>
        public static int Ir17BoxFor(int box, string ruleSetVersion) =>
            box > 21 && ruleSetVersion != "IR17-2026-07" ? 10 : box;

        /// <summary>
        /// Texto sin tildes ni signos, como lo acepta la DGII: quedan letras, dígitos y un espacio
        /// entre palabras, hasta max caracteres. «Compañía Ltda. & Cía» da «Compania Ltda Cia».
        /// </summary>
        public static string Clean(string text, int max) => Keep(text, max, true);

        /// <summary>ID tributaria del exterior: solo letras y dígitos. «12-345 678» da «12345678».</summary>
        public static string CleanId(string text, int max) => Keep(text, max, false);

        private static string Keep(string text, int max, bool spaces)
        {
            var sb = new StringBuilder();
            foreach (char c in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
            {
                if (c < 128 && char.IsLetterOrDigit(c)) sb.Append(c);
                else if (spaces && char.IsWhiteSpace(c) && sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            string clean = sb.ToString().Trim();
            return (clean.Length > max ? clean.Substring(0, max) : clean).Trim();
        }
    }
}
