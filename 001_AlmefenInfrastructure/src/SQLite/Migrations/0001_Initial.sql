-- Initial Almefen schema. Tables of the reflection-mapped entities (CatalogSql, FinanceSql,
-- SalesSql, PartnerRepository) have one column per property: decimals in ...Micros (6 places) or
-- ...Minor (currency places), booleans 0/1, enums as integers, UTC timestamps and yyyy-MM-dd dates
-- as text.

CREATE TABLE SchemaMigration (
    Version INTEGER PRIMARY KEY,
    Checksum TEXT NOT NULL,
    ApplicationVersion TEXT NOT NULL,
    AppliedAt TEXT NOT NULL
);

CREATE TABLE AuditLog (
    Id INTEGER PRIMARY KEY,
    OccurredAt TEXT NOT NULL,
    UserId INTEGER,
    Actor TEXT,
    Action TEXT NOT NULL,
    EntityName TEXT,
    EntityId TEXT,
    OldValue TEXT,
    NewValue TEXT,
    Workstation TEXT
);

CREATE TABLE Company (
    Id INTEGER PRIMARY KEY,
    LegalName TEXT, TradeName TEXT, Address TEXT, Wilaya TEXT, Commune TEXT, Phone TEXT, Email TEXT,
    Website TEXT, RC TEXT, NIF TEXT, NIN TEXT, NIS TEXT, AI TEXT, LogoPath TEXT, ActivityProfile TEXT,
    FiscalRegime TEXT, Currency TEXT, TimeZoneId TEXT,
    CurrencyDecimals INTEGER NOT NULL DEFAULT 2,
    DefaultTaxRateMicros INTEGER NOT NULL DEFAULT 0,
    TaxEnabled INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE CompanySetting (
    Id INTEGER PRIMARY KEY,
    CompanyId INTEGER NOT NULL,
    Key TEXT NOT NULL,
    Value TEXT,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE (CompanyId, Key)
);

CREATE TABLE User (
    Id INTEGER PRIMARY KEY,
    Username TEXT NOT NULL COLLATE NOCASE UNIQUE,
    DisplayName TEXT NOT NULL,
    PasswordHash TEXT NOT NULL,
    HashVersion INTEGER NOT NULL DEFAULT 1,
    IsActive INTEGER NOT NULL DEFAULT 1,
    SecurityStamp TEXT NOT NULL DEFAULT (lower(hex(randomblob(16)))),
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE Role (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE Permission (
    Id INTEGER PRIMARY KEY,
    Code TEXT NOT NULL UNIQUE,
    Description TEXT
);

CREATE TABLE UserRole (
    Id INTEGER PRIMARY KEY,
    UserId INTEGER NOT NULL REFERENCES User(Id),
    RoleId INTEGER NOT NULL REFERENCES Role(Id),
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE (UserId, RoleId)
);

CREATE TABLE RolePermission (
    Id INTEGER PRIMARY KEY,
    RoleId INTEGER NOT NULL REFERENCES Role(Id),
    PermissionId INTEGER NOT NULL REFERENCES Permission(Id),
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE (RoleId, PermissionId)
);

CREATE TABLE UserPermission (
    UserId INTEGER NOT NULL REFERENCES User(Id),
    PermissionId INTEGER NOT NULL REFERENCES Permission(Id),
    Granted INTEGER NOT NULL,
    PRIMARY KEY (UserId, PermissionId)
);

CREATE TABLE LoginAttempt (
    Username TEXT PRIMARY KEY COLLATE NOCASE,
    Failures INTEGER NOT NULL DEFAULT 0,
    LockedUntil TEXT
);

CREATE TABLE BackupHistory (
    Id INTEGER PRIMARY KEY,
    BackupId TEXT NOT NULL,
    Path TEXT NOT NULL,
    OccurredAt TEXT NOT NULL,
    SchemaVersion INTEGER,
    ApplicationVersion TEXT,
    Checksum TEXT,
    Status TEXT NOT NULL,
    Error TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE DocumentSequence (
    Id INTEGER PRIMARY KEY,
    DocumentType TEXT NOT NULL,
    Period TEXT NOT NULL,
    Prefix TEXT,
    NextValue INTEGER NOT NULL DEFAULT 1,
    Padding INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE (DocumentType, Period)
);

CREATE TABLE BusinessRecord (
    Kind TEXT NOT NULL,
    Id TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0,
    Payload TEXT NOT NULL,
    State TEXT,
    UpdatedAt TEXT NOT NULL,
    PRIMARY KEY (Kind, Id)
);

CREATE TABLE OrganizationBranch (
    Id INTEGER PRIMARY KEY,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    Kind TEXT,
    Address TEXT,
    Registration TEXT,
    WarehouseId INTEGER,
    Archived INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE DocumentBranch (
    Entity TEXT NOT NULL,
    DocumentId INTEGER NOT NULL,
    BranchId INTEGER NOT NULL,
    PRIMARY KEY (Entity, DocumentId)
);

CREATE TABLE ConsolidationRecord (
    Id NOT NULL PRIMARY KEY,
    Revision INTEGER NOT NULL DEFAULT 0,
    Year INTEGER,
    Title TEXT,
    Payload TEXT,
    State TEXT,
    ActorId INTEGER,
    UpdatedAt TEXT
);

CREATE TABLE ConsolidationSnapshot (
    Id NOT NULL PRIMARY KEY,
    CompanyId INTEGER,
    Year INTEGER,
    Payload TEXT,
    Digest TEXT,
    ActorId INTEGER,
    CreatedAt TEXT
);

CREATE TABLE DeclarationArchive (
    Id NOT NULL PRIMARY KEY,
    Kind TEXT NOT NULL,
    Year INTEGER,
    Period TEXT,
    Payload TEXT,
    Files TEXT,
    FilesDigest TEXT,
    SourceDigest TEXT,
    AccountantName TEXT,
    ReviewedOn TEXT,
    ReviewPayload TEXT,
    ReviewEvidence BLOB,
    ActorId INTEGER,
    CreatedAt TEXT
);

CREATE TABLE DeclarationReceipt (
    ArchiveId NOT NULL PRIMARY KEY,
    Reference TEXT,
    SubmittedOn TEXT,
    FileName TEXT,
    Bytes BLOB,
    Digest TEXT,
    ActorId INTEGER,
    RecordedAt TEXT
);

CREATE TABLE PayrollRuleApproval (
    Id NOT NULL PRIMARY KEY,
    RuleId TEXT NOT NULL,
    RuleRevision INTEGER NOT NULL,
    AccountantName TEXT,
    ProfessionalRegistration TEXT,
    ReviewedOn TEXT,
    Opinion TEXT,
    EvidenceName TEXT,
    EvidenceSha256 TEXT,
    Evidence BLOB,
    ActorId INTEGER,
    RecordedAt TEXT
);

CREATE TABLE PayrollActivePeriod (
    EmployeeId TEXT NOT NULL,
    Year INTEGER NOT NULL,
    Month INTEGER NOT NULL,
    PayrollId TEXT,
    PRIMARY KEY (EmployeeId, Year, Month)
);

CREATE TABLE AccountingAccount (
    Code TEXT PRIMARY KEY,
    Name TEXT NOT NULL,
    Posting INTEGER NOT NULL DEFAULT 1,
    Archived INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE AccountingYear (
    Year INTEGER PRIMARY KEY,
    Closed INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AccountingEntry (
    Id INTEGER PRIMARY KEY,
    Date TEXT NOT NULL,
    Journal TEXT,
    Reference TEXT,
    Label TEXT,
    Source TEXT,
    State TEXT NOT NULL DEFAULT 'Draft',
    PostedAt TEXT,
    Revision INTEGER NOT NULL DEFAULT 1,
    ReversalOf INTEGER,
    BranchId INTEGER
);

CREATE TABLE AccountingLine (
    Id INTEGER PRIMARY KEY,
    EntryId INTEGER NOT NULL REFERENCES AccountingEntry(Id),
    Account TEXT NOT NULL,
    Label TEXT,
    Auxiliary TEXT NOT NULL DEFAULT '',
    Debit INTEGER NOT NULL DEFAULT 0,
    Credit INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AccountingMatch (
    LineId INTEGER PRIMARY KEY,
    Code TEXT NOT NULL
);

CREATE TABLE AccountingNotes (
    Year INTEGER PRIMARY KEY,
    Revision INTEGER NOT NULL DEFAULT 0,
    Payload TEXT
);

CREATE TABLE BankAccount (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    Account TEXT NOT NULL,
    Rib TEXT
);

CREATE TABLE BankStatement (
    Id INTEGER PRIMARY KEY,
    BankId INTEGER NOT NULL,
    Reference TEXT,
    DateFrom TEXT NOT NULL,
    DateUntil TEXT NOT NULL,
    Opening INTEGER NOT NULL DEFAULT 0,
    Closing INTEGER NOT NULL DEFAULT 0,
    Finalized INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE BankStatementLine (
    Id INTEGER PRIMARY KEY,
    StatementId INTEGER NOT NULL,
    Date TEXT NOT NULL,
    Reference TEXT,
    Label TEXT,
    Amount INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE BankMatch (
    Id NOT NULL PRIMARY KEY,
    StatementId INTEGER NOT NULL,
    CreatedAt TEXT,
    UserId INTEGER
);

CREATE TABLE BankMatchedLine (
    LineId INTEGER PRIMARY KEY,
    MatchId NOT NULL
);

CREATE TABLE BankMatchedBook (
    LineId INTEGER PRIMARY KEY,
    MatchId NOT NULL
);

CREATE TABLE StockOperation (
    OperationKey TEXT PRIMARY KEY,
    RequestHash TEXT NOT NULL,
    Kind TEXT NOT NULL,
    ResultId INTEGER,
    OccurredAt TEXT NOT NULL
);

CREATE TABLE SalesOperation (
    OperationKey TEXT PRIMARY KEY,
    RequestHash TEXT NOT NULL,
    Kind TEXT NOT NULL,
    ResultKind TEXT NOT NULL,
    ResultId INTEGER,
    OccurredAt TEXT NOT NULL
);

CREATE TABLE FinanceOperation (
    OperationKey TEXT PRIMARY KEY,
    RequestHash TEXT NOT NULL,
    Action TEXT NOT NULL,
    ResultKind TEXT NOT NULL,
    ResultId INTEGER,
    OccurredAt TEXT NOT NULL
);

CREATE TABLE PurchasePriceHistory (
    Id INTEGER PRIMARY KEY,
    SupplierInvoiceLineId INTEGER NOT NULL,
    OccurredAt TEXT NOT NULL
);

CREATE TABLE "Product" (
    Id INTEGER PRIMARY KEY,
    "Reference" TEXT,
    "Designation" TEXT,
    "Description" TEXT,
    "CategoryId" INTEGER,
    "BrandId" INTEGER,
    "MainSupplierId" INTEGER,
    "UnitId" INTEGER NOT NULL DEFAULT 0,
    "PurchasePriceMicros" INTEGER NOT NULL DEFAULT 0,
    "SalePriceMicros" INTEGER NOT NULL DEFAULT 0,
    "TaxRateMicros" INTEGER NOT NULL DEFAULT 0,
    "MinimumStockMicros" INTEGER NOT NULL DEFAULT 0,
    "MaximumStockMicros" INTEGER,
    "Location" TEXT,
    "Notes" TEXT,
    "TracksLots" INTEGER NOT NULL DEFAULT 0,
    "TracksSerialNumbers" INTEGER NOT NULL DEFAULT 0,
    "TracksExpiration" INTEGER NOT NULL DEFAULT 0,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ProductVariant" (
    Id INTEGER PRIMARY KEY,
    "ProductId" INTEGER NOT NULL DEFAULT 0,
    "Reference" TEXT,
    "Designation" TEXT,
    "IsBase" INTEGER NOT NULL DEFAULT 0,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "UnitConversion" (
    Id INTEGER PRIMARY KEY,
    "ProductId" INTEGER NOT NULL DEFAULT 0,
    "FromUnitId" INTEGER NOT NULL DEFAULT 0,
    "ToUnitId" INTEGER NOT NULL DEFAULT 0,
    "Numerator" INTEGER NOT NULL DEFAULT 0,
    "Denominator" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Barcode" (
    Id INTEGER PRIMARY KEY,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "UnitId" INTEGER NOT NULL DEFAULT 0,
    "Value" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ProductPrice" (
    Id INTEGER PRIMARY KEY,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "UnitId" INTEGER NOT NULL DEFAULT 0,
    "PriceLevel" TEXT,
    "PriceMicros" INTEGER NOT NULL DEFAULT 0,
    "ValidFrom" TEXT NOT NULL,
    "ValidUntil" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ProductImage" (
    Id INTEGER PRIMARY KEY,
    "ProductId" INTEGER NOT NULL DEFAULT 0,
    "RelativePath" TEXT,
    "IsMain" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "AttributeValue" (
    Id INTEGER PRIMARY KEY,
    "AttributeDefinitionId" INTEGER NOT NULL DEFAULT 0,
    "TextValue" TEXT,
    "NumberMicros" INTEGER,
    "DateValue" TEXT,
    "BooleanValue" INTEGER,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ProductAttribute" (
    Id INTEGER PRIMARY KEY,
    "ProductId" INTEGER NOT NULL,
    "AttributeDefinitionId" INTEGER NOT NULL,
    "AttributeValueId" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "VariantAttribute" (
    Id INTEGER PRIMARY KEY,
    "ProductVariantId" INTEGER NOT NULL,
    "AttributeDefinitionId" INTEGER NOT NULL,
    "AttributeValueId" INTEGER NOT NULL,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Category" (
    Id INTEGER PRIMARY KEY,
    "Name" TEXT,
    "ParentId" INTEGER,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Unit" (
    Id INTEGER PRIMARY KEY,
    "Code" TEXT,
    "Name" TEXT,
    "QuantityDecimals" INTEGER NOT NULL DEFAULT 0,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Brand" (
    Id INTEGER PRIMARY KEY,
    "Name" TEXT,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "AttributeDefinition" (
    Id INTEGER PRIMARY KEY,
    "Code" TEXT,
    "Name" TEXT,
    "DataType" INTEGER NOT NULL DEFAULT 0,
    "Configuration" TEXT,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Warehouse" (
    Id INTEGER PRIMARY KEY,
    "Code" TEXT,
    "Name" TEXT,
    "Address" TEXT,
    "IsDefault" INTEGER NOT NULL DEFAULT 0,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Lot" (
    Id INTEGER PRIMARY KEY,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "Number" TEXT,
    "ManufacturedOn" TEXT,
    "ExpiresOn" TEXT,
    "Notes" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "SerialNumber" (
    Id INTEGER PRIMARY KEY,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "Number" TEXT,
    "LotId" INTEGER,
    "WarrantyUntil" TEXT,
    "Notes" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "InventorySession" (
    Id INTEGER PRIMARY KEY,
    "WarehouseId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "Number" TEXT,
    "State" INTEGER NOT NULL DEFAULT 0,
    "ReferenceAt" TEXT NOT NULL,
    "ReferenceMovementId" INTEGER NOT NULL DEFAULT 0,
    "ValidatedAt" TEXT,
    "CancelledAt" TEXT,
    "Notes" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "InventoryLine" (
    Id INTEGER PRIMARY KEY,
    "InventorySessionId" INTEGER NOT NULL DEFAULT 0,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "SerialNumberId" INTEGER,
    "LotId" INTEGER,
    "SystemQuantityMicros" INTEGER NOT NULL DEFAULT 0,
    "CountedQuantityMicros" INTEGER,
    "UnitCostMicros" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "StockTransfer" (
    Id INTEGER PRIMARY KEY,
    "Number" TEXT,
    "FromWarehouseId" INTEGER NOT NULL DEFAULT 0,
    "ToWarehouseId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "State" INTEGER NOT NULL DEFAULT 0,
    "Reason" TEXT,
    "ValidatedAt" TEXT,
    "CancelledAt" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "StockMovement" (
    Id INTEGER PRIMARY KEY,
    "OccurredAt" TEXT NOT NULL,
    "ProductVariantId" INTEGER NOT NULL DEFAULT 0,
    "WarehouseId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "Type" INTEGER NOT NULL DEFAULT 0,
    "QuantityMicros" INTEGER NOT NULL DEFAULT 0,
    "UnitCostMicros" INTEGER NOT NULL DEFAULT 0,
    "LotId" INTEGER,
    "SerialNumberId" INTEGER,
    "DeliveryNoteLineId" INTEGER,
    "DirectInvoiceLineId" INTEGER,
    "GoodsReceiptLineId" INTEGER,
    "SalesReturnLineId" INTEGER,
    "PurchaseReturnLineId" INTEGER,
    "InventoryLineId" INTEGER,
    "StockTransferId" INTEGER,
    "ReversalOfId" INTEGER,
    "OperationKey" TEXT,
    "Reason" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "PaymentMethod" (
    Id INTEGER PRIMARY KEY,
    "Code" TEXT,
    "Name" TEXT,
    "AffectsCashRegister" INTEGER NOT NULL DEFAULT 0,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "CashRegister" (
    Id INTEGER PRIMARY KEY,
    "Code" TEXT,
    "Name" TEXT,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "CashSession" (
    Id INTEGER PRIMARY KEY,
    "CashRegisterId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "OpenedAt" TEXT NOT NULL,
    "ClosedAt" TEXT,
    "OpeningBalanceMinor" INTEGER NOT NULL DEFAULT 0,
    "CountedClosingBalanceMinor" INTEGER,
    "Currency" TEXT,
    "CurrencyDecimals" INTEGER NOT NULL DEFAULT 0,
    "Notes" TEXT,
    "RegisterSnapshot" TEXT,
    "ClosingNotes" TEXT,
    "ExpectedClosingBalanceMinor" INTEGER,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "CustomerPayment" (
    Id INTEGER PRIMARY KEY,
    "CustomerId" INTEGER,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "PaymentMethodId" INTEGER NOT NULL DEFAULT 0,
    "PaidAt" TEXT NOT NULL,
    "DocumentDate" TEXT NOT NULL,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "Currency" TEXT,
    "CurrencyDecimals" INTEGER NOT NULL DEFAULT 0,
    "PartySnapshot" TEXT,
    "PaymentMethodSnapshot" TEXT,
    "Reference" TEXT,
    "OperationKey" TEXT,
    "ReversalOfId" INTEGER,
    "Notes" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "SupplierPayment" (
    Id INTEGER PRIMARY KEY,
    "SupplierId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "PaymentMethodId" INTEGER NOT NULL DEFAULT 0,
    "PaidAt" TEXT NOT NULL,
    "DocumentDate" TEXT NOT NULL,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "Currency" TEXT,
    "CurrencyDecimals" INTEGER NOT NULL DEFAULT 0,
    "PartySnapshot" TEXT,
    "PaymentMethodSnapshot" TEXT,
    "Reference" TEXT,
    "OperationKey" TEXT,
    "ReversalOfId" INTEGER,
    "Notes" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "PaymentAllocation" (
    Id INTEGER PRIMARY KEY,
    "CustomerPaymentId" INTEGER NOT NULL DEFAULT 0,
    "InvoiceId" INTEGER NOT NULL DEFAULT 0,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "ReversalOfId" INTEGER,
    "OperationKey" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "SupplierPaymentAllocation" (
    Id INTEGER PRIMARY KEY,
    "SupplierPaymentId" INTEGER NOT NULL DEFAULT 0,
    "SupplierInvoiceId" INTEGER NOT NULL DEFAULT 0,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "ReversalOfId" INTEGER,
    "OperationKey" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ExpenseCategory" (
    Id INTEGER PRIMARY KEY,
    "Name" TEXT,
    "IsArchived" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Expense" (
    Id INTEGER PRIMARY KEY,
    "ExpenseCategoryId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "PaymentMethodId" INTEGER NOT NULL DEFAULT 0,
    "DocumentDate" TEXT NOT NULL,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "Currency" TEXT,
    "CurrencyDecimals" INTEGER NOT NULL DEFAULT 0,
    "CategorySnapshot" TEXT,
    "PaymentMethodSnapshot" TEXT,
    "Description" TEXT,
    "Reference" TEXT,
    "OperationKey" TEXT,
    "ReversalOfId" INTEGER,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "CashMovement" (
    Id INTEGER PRIMARY KEY,
    "CashSessionId" INTEGER NOT NULL DEFAULT 0,
    "UserId" INTEGER NOT NULL DEFAULT 0,
    "PaymentMethodId" INTEGER NOT NULL DEFAULT 0,
    "OccurredAt" TEXT NOT NULL,
    "AmountMinor" INTEGER NOT NULL DEFAULT 0,
    "PaymentMethodSnapshot" TEXT,
    "CustomerPaymentId" INTEGER,
    "SupplierPaymentId" INTEGER,
    "ExpenseId" INTEGER,
    "ReversalOfId" INTEGER,
    "OperationKey" TEXT,
    "Reason" TEXT,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "Attachment" (
    Id INTEGER PRIMARY KEY,
    "RelativePath" TEXT,
    "OriginalName" TEXT,
    "Sha256" TEXT,
    "Size" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE "ExpenseAttachment" (
    Id INTEGER PRIMARY KEY,
    "ExpenseId" INTEGER NOT NULL DEFAULT 0,
    "AttachmentId" INTEGER NOT NULL DEFAULT 0,
    "Revision" INTEGER NOT NULL DEFAULT 0,
    "CreatedAt" TEXT NOT NULL,
    "UpdatedAt" TEXT NOT NULL
);

CREATE TABLE [Quote] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [QuoteLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [QuoteId] INTEGER NOT NULL REFERENCES [Quote](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [SalesOrder] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [SalesOrderLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [SalesOrderId] INTEGER NOT NULL REFERENCES [SalesOrder](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [DeliveryNote] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [DeliveryNoteLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [DeliveryNoteId] INTEGER NOT NULL REFERENCES [DeliveryNote](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [Invoice] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [InvoiceLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [InvoiceId] INTEGER NOT NULL REFERENCES [Invoice](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [CreditNote] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [CreditNoteLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [CreditNoteId] INTEGER NOT NULL REFERENCES [CreditNote](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [SalesReturn] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [CustomerId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [SalesReturnLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [SalesReturnId] INTEGER NOT NULL REFERENCES [SalesReturn](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [PurchaseOrder] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [SupplierId] INTEGER,
    [FreightSubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    [SupplierReference] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [PurchaseOrderLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [PurchaseOrderId] INTEGER NOT NULL REFERENCES [PurchaseOrder](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [GoodsReceipt] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [SupplierId] INTEGER,
    [FreightSubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    [SupplierReference] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [GoodsReceiptLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [GoodsReceiptId] INTEGER NOT NULL REFERENCES [GoodsReceipt](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [SupplierInvoice] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [SupplierId] INTEGER,
    [FreightSubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    [ImplicitReceiptId] INTEGER,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    [SupplierReference] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [SupplierInvoiceLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [SupplierInvoiceId] INTEGER NOT NULL REFERENCES [SupplierInvoice](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [SupplierCreditNote] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [SupplierId] INTEGER,
    [FreightSubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    [SupplierReference] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [SupplierCreditNoteLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [SupplierCreditNoteId] INTEGER NOT NULL REFERENCES [SupplierCreditNote](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE [PurchaseReturn] (
    Id INTEGER PRIMARY KEY,
    [Revision] INTEGER NOT NULL DEFAULT 0,
    [Number] TEXT,
    [SupplierId] INTEGER,
    [FreightSubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [FreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    [IsImplicitReceipt] INTEGER NOT NULL DEFAULT 0,
    [UserId] INTEGER NOT NULL DEFAULT 0,
    [DocumentDate] TEXT NOT NULL,
    [WarehouseId] INTEGER,
    [DueDate] TEXT,
    [State] INTEGER NOT NULL DEFAULT 0,
    [IsDiscarded] INTEGER NOT NULL DEFAULT 0,
    [Currency] TEXT,
    [CurrencyDecimals] INTEGER NOT NULL DEFAULT 0,
    [RoundingPolicy] TEXT,
    [PartySnapshot] TEXT,
    [CompanySnapshot] TEXT,
    [GlobalDiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [ValidatedAt] TEXT,
    [CancelledAt] TEXT,
    [CreatedAt] TEXT NOT NULL,
    [Notes] TEXT,
    [SupplierReference] TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE [PurchaseReturnLine] (
    Id INTEGER PRIMARY KEY,
    [Position] INTEGER NOT NULL DEFAULT 0,
    [ProductVariantId] INTEGER NOT NULL DEFAULT 0,
    [UnitId] INTEGER NOT NULL DEFAULT 0,
    [QuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [BaseQuantityMicros] INTEGER NOT NULL DEFAULT 0,
    [LotId] INTEGER,
    [SerialNumberId] INTEGER,
    [ReferenceSnapshot] TEXT,
    [DesignationSnapshot] TEXT,
    [UnitPriceMicros] INTEGER NOT NULL DEFAULT 0,
    [UnitCostMicros] INTEGER NOT NULL DEFAULT 0,
    [DiscountRateMicros] INTEGER NOT NULL DEFAULT 0,
    [TaxRateMicros] INTEGER NOT NULL DEFAULT 0,
    [SubtotalMinor] INTEGER NOT NULL DEFAULT 0,
    [DiscountMinor] INTEGER NOT NULL DEFAULT 0,
    [TaxMinor] INTEGER NOT NULL DEFAULT 0,
    [TotalMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightMinor] INTEGER NOT NULL DEFAULT 0,
    [AllocatedFreightTaxMinor] INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    [PurchaseReturnId] INTEGER NOT NULL REFERENCES [PurchaseReturn](Id),
    CreatedAt TEXT NOT NULL,
    Revision INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Customer (
    Id INTEGER PRIMARY KEY,
    Code TEXT,
    Name TEXT,
    IsCompany INTEGER NOT NULL DEFAULT 0,
    Phone TEXT,
    SecondaryPhone TEXT,
    Address TEXT,
    Wilaya TEXT,
    Commune TEXT,
    Email TEXT,
    RC TEXT,
    NIF TEXT,
    NIS TEXT,
    AI TEXT,
    Notes TEXT,
    CreditLimitMinor INTEGER NOT NULL DEFAULT 0,
    PaymentTermDays INTEGER NOT NULL DEFAULT 0,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE Supplier (
    Id INTEGER PRIMARY KEY,
    Code TEXT,
    Name TEXT,
    IsCompany INTEGER NOT NULL DEFAULT 0,
    Phone TEXT,
    SecondaryPhone TEXT,
    Address TEXT,
    Wilaya TEXT,
    Commune TEXT,
    Email TEXT,
    RC TEXT,
    NIF TEXT,
    NIS TEXT,
    AI TEXT,
    Notes TEXT,
    CreditLimitMinor INTEGER NOT NULL DEFAULT 0,
    PaymentTermDays INTEGER NOT NULL DEFAULT 0,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    Revision INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE QuoteSalesOrderLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES QuoteLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES SalesOrderLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE SalesOrderDeliveryNoteLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES SalesOrderLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES DeliveryNoteLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE DeliveryNoteInvoiceLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES DeliveryNoteLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES InvoiceLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE InvoiceCreditNoteLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES InvoiceLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES CreditNoteLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE InvoiceSalesReturnLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES InvoiceLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES SalesReturnLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE PurchaseOrderGoodsReceiptLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES PurchaseOrderLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES GoodsReceiptLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE GoodsReceiptSupplierInvoiceLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES GoodsReceiptLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES SupplierInvoiceLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE GoodsReceiptPurchaseReturnLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES GoodsReceiptLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES PurchaseReturnLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE SupplierInvoiceSupplierCreditNoteLineLink (
    Id INTEGER PRIMARY KEY,
    SourceLineId INTEGER NOT NULL REFERENCES SupplierInvoiceLine(Id),
    TargetLineId INTEGER NOT NULL REFERENCES SupplierCreditNoteLine(Id),
    QuantityMicros INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);
-- Stock on hand per variant, warehouse and lot is the sum of its movements.
CREATE VIEW StockBalance AS
SELECT ProductVariantId, WarehouseId, LotId, SUM(QuantityMicros) AS QuantityMicros
FROM StockMovement GROUP BY ProductVariantId, WarehouseId, LotId;

-- Open amount of each validated invoice: total less validated credit notes drawn from its lines,
-- less allocated payments (reversal rows carry negative amounts).
CREATE VIEW CustomerInvoiceBalance AS
SELECT *, TotalMinor - CreditMinor - PaidMinor AS RemainingMinor FROM (
    SELECT i.Id, i.CustomerId AS PartyId, i.Number, i.PartySnapshot,
        COALESCE((SELECT p.IsArchived FROM Customer p WHERE p.Id = i.CustomerId), 0) AS IsPartyArchived,
        i.DocumentDate, i.DueDate, i.Currency, i.CurrencyDecimals, i.TotalMinor,
        COALESCE((SELECT SUM(d.TotalMinor) FROM InvoiceCreditNoteLineLink k
            JOIN InvoiceLine s ON s.Id = k.SourceLineId JOIN CreditNoteLine d ON d.Id = k.TargetLineId
            JOIN CreditNote h ON h.Id = d.CreditNoteId WHERE s.InvoiceId = i.Id AND h.State = 1), 0) AS CreditMinor,
        COALESCE((SELECT SUM(a.AmountMinor) FROM PaymentAllocation a WHERE a.InvoiceId = i.Id), 0) AS PaidMinor
    FROM Invoice i WHERE i.State = 1);

CREATE VIEW SupplierInvoiceBalance AS
SELECT *, TotalMinor - CreditMinor - PaidMinor AS RemainingMinor FROM (
    SELECT i.Id, i.SupplierId AS PartyId, i.Number, i.PartySnapshot,
        COALESCE((SELECT p.IsArchived FROM Supplier p WHERE p.Id = i.SupplierId), 0) AS IsPartyArchived,
        i.DocumentDate, i.DueDate, i.Currency, i.CurrencyDecimals, i.TotalMinor,
        COALESCE((SELECT SUM(d.TotalMinor) FROM SupplierInvoiceSupplierCreditNoteLineLink k
            JOIN SupplierInvoiceLine s ON s.Id = k.SourceLineId JOIN SupplierCreditNoteLine d ON d.Id = k.TargetLineId
            JOIN SupplierCreditNote h ON h.Id = d.SupplierCreditNoteId WHERE s.SupplierInvoiceId = i.Id AND h.State = 1), 0) AS CreditMinor,
        COALESCE((SELECT SUM(a.AmountMinor) FROM SupplierPaymentAllocation a WHERE a.SupplierInvoiceId = i.Id), 0) AS PaidMinor
    FROM SupplierInvoice i WHERE i.State = 1);

-- The permission codes of PermissionCodes.All, all granted to the Administrateur role that the
-- initial setup gives its first user.
INSERT INTO Permission(Code) VALUES ('ViewCatalog'), ('ManageCatalog'), ('ViewCustomers'), ('ManageCustomers'),
    ('ViewSuppliers'), ('ManageSuppliers'), ('ViewSales'), ('CreateSale'), ('ChangeSalePrice'),
    ('ApplyDiscount'), ('CancelSale'), ('DeleteDocument'), ('ViewPurchases'), ('ManagePurchases'),
    ('ViewPurchasePrice'), ('ViewStock'), ('ManageStock'), ('ViewFinance'), ('ManagePayments'),
    ('ManageCash'), ('ManageExpenses'), ('ViewReports'), ('ExportReports'), ('ViewProfit'),
    ('ManageUsers'), ('ViewAudit'), ('EditSettings'), ('RestoreBackup'), ('ViewAccounting'),
    ('ManageAccounting'), ('CloseAccounting'), ('ViewHR'), ('ManageHR'), ('ManagePayroll'),
    ('ViewOrganization'), ('ManageOrganization'), ('ViewSharedAgenda'), ('ManageSharedAgenda');
INSERT INTO Role(Name, CreatedAt, UpdatedAt) VALUES ('Administrateur', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z');
INSERT INTO RolePermission(RoleId, PermissionId, CreatedAt, UpdatedAt)
SELECT r.Id, p.Id, r.CreatedAt, r.CreatedAt FROM Role r, Permission p;

-- The finance forms preselect the first register, method and category, and the finance checks pay
-- by the CASH and WIRE methods, so a new database starts with these.
INSERT INTO PaymentMethod(Code, Name, AffectsCashRegister, CreatedAt, UpdatedAt) VALUES
    ('CASH', 'Espèces', 1, strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z'),
    ('WIRE', 'Virement', 0, strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z');
INSERT INTO CashRegister(Code, Name, CreatedAt, UpdatedAt) VALUES ('CAISSE', 'Caisse principale', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z');
INSERT INTO ExpenseCategory(Name, CreatedAt, UpdatedAt) VALUES ('Divers', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z', strftime('%Y-%m-%dT%H:%M:%S', 'now') || '.0000000Z');

-- Every posting the program makes needs its accounts in the chart (AccountingService.SaveCore), so a
-- new database starts with the SCF accounts that the sales, purchase, finance, asset, payroll and
-- closing postings name.
INSERT INTO AccountingAccount(Code, Name) VALUES
    ('120', 'Résultat de l''exercice (bénéfice)'), ('129', 'Résultat de l''exercice (perte)'),
    ('218', 'Autres immobilisations corporelles'), ('281', 'Amortissements des immobilisations corporelles'),
    ('401', 'Fournisseurs de stocks et services'), ('404', 'Fournisseurs d''immobilisations'),
    ('411', 'Clients'), ('421', 'Personnel, rémunérations dues'), ('425', 'Personnel, avances et acomptes accordés'),
    ('427', 'Personnel, oppositions'), ('431', 'Sécurité sociale'), ('438', 'Organismes sociaux, charges à payer'),
    ('442', 'État, impôts et taxes recouvrables sur des tiers'), ('4456', 'Taxes sur le chiffre d''affaires déductibles'),
    ('4457', 'Taxes sur le chiffre d''affaires collectées'), ('462', 'Créances sur cessions d''immobilisations'),
    ('512', 'Banques, comptes courants'), ('530', 'Caisse'), ('600', 'Achats de marchandises vendues'),
    ('628', 'Services extérieurs divers'), ('631', 'Rémunérations du personnel'),
    ('635', 'Cotisations aux organismes sociaux'), ('638', 'Autres charges de personnel'),
    ('652', 'Moins-values sur sorties d''actifs immobilisés non financiers'),
    ('681', 'Dotations aux amortissements, provisions et pertes de valeur — actifs non courants'),
    ('700', 'Ventes de marchandises'), ('752', 'Plus-values sur sorties d''actifs immobilisés non financiers');
