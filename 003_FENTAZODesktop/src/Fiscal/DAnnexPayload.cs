/*
 * Holds everything a saved D run needs to be read back or recalculated: a schema tag, the catalog
 * version, the inputs, the context and the report, all serialized as one JSON payload.
 */
namespace FENTAZO_Desktop.Fiscal
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public sealed class DAnnexPayload
    {
        public string SchemaVersion { get; set; } = "d-run-v1";
        public string CatalogVersion { get; set; }
        public DAnnexInputs Inputs { get; set; }
        public DAnnexContext Context { get; set; }
        public DAnnexReport Report { get; set; }
    }
}
