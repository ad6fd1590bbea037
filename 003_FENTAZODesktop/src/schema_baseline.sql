-- Baseline schema of a new company (tenant) database. CompanyContextManager applies it once, when the
-- file is first created; DatabaseInitializer.CreateAllRequiredTables then creates or migrates the
-- rest of the tables on every start.

CREATE TABLE IF NOT EXISTS __Migrations (
    Version TEXT PRIMARY KEY,
    AppliedAt TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS AccountConfig606 (
    ListID TEXT PRIMARY KEY,
    FullName TEXT NOT NULL,
    Name TEXT NOT NULL,
    AccountType TEXT,
    AccountNumber TEXT,
    TipoBienesServiciosSeleccionado TEXT,
    BienServicio TEXT,
    Itbis INTEGER DEFAULT 0,
    ItbisRetenido INTEGER DEFAULT 0,
    ItbisLlevadoAlCosto INTEGER DEFAULT 0,
    RetencionISR INTEGER DEFAULT 0,
    TipoRetencion TEXT,
    PropinaLegal INTEGER DEFAULT 0,
    ISC INTEGER DEFAULT 0,
    OtrosImpuestos INTEGER DEFAULT 0,
    EsDescuento INTEGER DEFAULT 0,
    LastModified TEXT,
    CreatedDate TEXT
);
