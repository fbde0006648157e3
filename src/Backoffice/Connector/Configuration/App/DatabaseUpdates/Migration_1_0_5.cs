/*
 * Upgrades a SQL Server database to schema version 1.0.5 by exposing one long T-SQL script through
 * Query. The script does three things in order. It records the version row. It reshapes tables and
 * adds indexes, each behind an existence check. It then drops and recreates the bLoyal stored
 * procedures named for document commit and uncommit. At run time bLoyal_BEFORE_PS_TE_COMMIT_DOC
 * drives the cart flow by calling the other procedures in turn, while the after-commit and
 * after-uncommit procedures record, void or clear carts. These procedures share state only through
 * tables: bLoyalCarts and its child tables, the ticket tables, and bLoyalExceptions, where most
 * steps also log DIAG rows.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_0_5 : Migration
    {
        /// <summary>
        /// Major, Minor and Revision give 1.0.5, and MigrationQuery writes the same three numbers
        /// as literals into bLoyalMigrations, so a version change has to edit both places to keep
        /// them in step.
        /// </summary>
        public override int Major { get; } = 1;
        public override int Minor { get; } = 0;
        public override int Revision { get; } = 5;

        /// <summary>
        /// Rebuilt on every read by concatenating the string fields; nothing is cached. Most
        /// fragments end with a GO line, and GO is a batch separator known to SQL Server client
        /// tools rather than to the engine, so the text only runs as intended when split into
        /// batches at those lines. Each procedure fragment starts with its own GO because CREATE
        /// PROCEDURE must be the first statement of its batch. The SET ANSI_NULLS and SET
        /// QUOTED_IDENTIFIER batches just before it fix the settings saved with each procedure.
        /// </summary>
        public override string Query
        {
            // The schema steps depend on their order. ItemNumber and ProductVariantCode are
            // narrowed from varchar(max), which reports length -1, before their indexes are built,
            // and any stored value longer than 255 makes that ALTER fail. bLoyalCarts loses its
            // NULL CartUid rows before the column turns NOT NULL, and the column must be NOT NULL
            // before the clustered primary key is added. For cart lines, discounts and gift rows,
            // the new clustered CartUid index is created before the old nonclustered one is
            // dropped. Every step checks first, except the cart DeviceCode/StoreCode index, which
            // is dropped and rebuilt each run.
            get
            {
                // Procedures are created with each callee before its caller: bLoyalCalculateCart
                // comes after the two cart-transfer procedures it EXECs, and
                // bLoyal_BEFORE_PS_TE_COMMIT_DOC comes last, after the four it calls. Each
                // fragment first drops any procedure of that name, so a rerun replaces the
                // definitions. The cart flags carry the hand-off. With IsCalculatedCart NULL or 0,
                // bLoyalCalculateCart copies the ticket's lines, discounts and tenders into the
                // cart and sets IsReadyForCalc to 1. With 1, it writes the cart back into the
                // ticket tables, which sets IsCalculatedCart and IsReadyForCalc to 0.
                return MigrationQuery
                    + WidenExceptionMessageColumn
                    + AddClusteredIndexTobLoyalConfiguration
                    + AddBLoyalEnabledStationsTable
                    + NarrowGridItemsCodesColumns
                    + AddIndexTobLoyalGridItemsCodesItemNumber
                    + AddIndexTobLoyalGridItemsCodesProductVariantCode
                    + AddIndexTobLoyalShipmentsCartUid
                    + AddIndexTobLoyalExceptionsDate
                    + AddPrimaryKeyTobLoyalCarts
                    + AddIndexTobLoyalCartsDeviceStoreCode
                    + AddIndexTobLoyalCartLines
                    + AddIndexTobLoyalCartLineDiscountsDiscountCartComposite
                    + AddIndexTobLoyalCartLineDiscounts
                    + AddIndexTobLoyalCartGiftAndLoyalty
                    + AddIndexTobLoyalTransactionsSubmittedDate
                    + AddIndexTobLoyalTransactionsDocId
                    + AddIndexTobLoyalTransactionsCartUid
                    + AddIndexTobLoyalVoidedTransactionsSubmittedDate
                    + AddIndexTobLoyalVoidedTransactionsDocId
                    + AddIndexTobLoyalVoidedTransactionsCartUid
                    + AddIndexTobLoyalTransactionGiftAndLoyaltyCartUid
                    + AddIndexTobLoyalTransactionGiftAndLoyaltyIsSubmittedCreated
                    // ── Stored Procedure updates ──────────────────────────────────────────────────────
                    + DropAndCreatebLoyalOrphanCartCheckStoredProcedure
                    + DropAndCreatebLoyalAfterCommitStoredProcedure
                    + DropAndCreatebLoyalAfterUnCommitStoredProcedure
                    + DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure
                    + DropAndCreatebLoyalFindCustomerStoredProcedure
                    + DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure
                    + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure
                    + DropAndCreatebLoyalCalculateCartStoredProcedure
                    + DropAndCreatebLoyalBeforeCommitStoredProcedure;
            }
        }

        /// <summary>
        /// Records version 1.0.5 in bLoyalMigrations; unlike the schema steps, this insert has no
        /// existence check. It ends with a semicolon and no GO, and the next fragment begins with a
        /// newline, so it runs in the same first batch as the ExceptionMessage widening.
        /// </summary>
        string MigrationQuery =
            "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 5);";

        // bLoyalExceptions.ExceptionMessage widened to varchar(2048).
        string WidenExceptionMessageColumn = @"
IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'bLoyalExceptions' AND COLUMN_NAME = 'ExceptionMessage'
      AND CHARACTER_MAXIMUM_LENGTH < 2048
)
BEGIN
    ALTER TABLE dbo.bLoyalExceptions ALTER COLUMN ExceptionMessage varchar(2048);
END
GO
";

        // Add clustered surrogate PK to bLoyalConfiguration if missing.
        string AddClusteredIndexTobLoyalConfiguration = @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'ConfigId'
)
    ALTER TABLE dbo.bLoyalConfiguration ADD ConfigId INT IDENTITY(1,1) NOT NULL;
GO

IF NOT EXISTS (
    SELECT 1 FROM sys.key_constraints
    WHERE type = 'PK' AND parent_object_id = OBJECT_ID('dbo.bLoyalConfiguration')
)
    ALTER TABLE dbo.bLoyalConfiguration
        ADD CONSTRAINT PK_bLoyalConfiguration PRIMARY KEY CLUSTERED (ConfigId);
GO
";

        // bLoyalEnabledStations table keyed by (StoreCode, DeviceCode).
        string AddBLoyalEnabledStationsTable = @"
IF NOT EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_NAME = 'bLoyalEnabledStations' AND TABLE_SCHEMA = 'dbo'
)
BEGIN
    CREATE TABLE dbo.bLoyalEnabledStations (
        StoreCode  varchar(45) NOT NULL,
        DeviceCode varchar(45) NOT NULL,
        CONSTRAINT PK_bLoyalEnabledStations PRIMARY KEY CLUSTERED (StoreCode, DeviceCode)
    );
END
GO
";

        // Change varchar(max) → varchar(255) BEFORE adding indexes (required for SQL Server index key size).
        string NarrowGridItemsCodesColumns = @"
IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'bLoyalGridItemsCodes' AND COLUMN_NAME = 'ItemNumber'
      AND DATA_TYPE = 'varchar' AND CHARACTER_MAXIMUM_LENGTH = -1
)
    ALTER TABLE dbo.bLoyalGridItemsCodes ALTER COLUMN ItemNumber varchar(255);
GO

IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'bLoyalGridItemsCodes' AND COLUMN_NAME = 'ProductVariantCode'
      AND DATA_TYPE = 'varchar' AND CHARACTER_MAXIMUM_LENGTH = -1
)
    ALTER TABLE dbo.bLoyalGridItemsCodes ALTER COLUMN ProductVariantCode varchar(255);
GO
";

        // Indexes on bLoyalGridItemsCodes.
        string AddIndexTobLoyalGridItemsCodesItemNumber = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalGridItemsCodes_ItemNumber'
      AND object_id = OBJECT_ID('dbo.bLoyalGridItemsCodes')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalGridItemsCodes_ItemNumber
        ON dbo.bLoyalGridItemsCodes (ItemNumber);
END
GO
";

        /// <summary>
        /// Relies on NarrowGridItemsCodesColumns having run earlier in the script. The object_id
        /// filter is needed because index names are unique only within one table, and once this
        /// name exists on dbo.bLoyalGridItemsCodes a rerun skips the CREATE.
        /// </summary>
        string AddIndexTobLoyalGridItemsCodesProductVariantCode = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalGridItemsCodes_ProductVariantCode'
      AND object_id = OBJECT_ID('dbo.bLoyalGridItemsCodes')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalGridItemsCodes_ProductVariantCode
        ON dbo.bLoyalGridItemsCodes (ProductVariantCode);
END
GO
";

        // IX_bLoyalShipments_CartUid, only when bLoyalShipments exists.
        string AddIndexTobLoyalShipmentsCartUid = @"
IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'bLoyalShipments')
  AND NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalShipments_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalShipments')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalShipments_CartUid
        ON dbo.bLoyalShipments (CartUid);
END
GO
";

        // bLoyalExceptions Date index.
        string AddIndexTobLoyalExceptionsDate = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalExceptions_Date'
      AND object_id = OBJECT_ID('dbo.bLoyalExceptions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalExceptions_Date
        ON dbo.bLoyalExceptions (Date);
END
GO
";

        // Primary key on bLoyalCarts.CartUid; also delete any null-CartUid rows first.
        string AddPrimaryKeyTobLoyalCarts = @"
DELETE FROM dbo.bLoyalCarts WHERE CartUid IS NULL;
GO

IF EXISTS (
    SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
    WHERE TABLE_NAME = 'bLoyalCarts' AND COLUMN_NAME = 'CartUid' AND IS_NULLABLE = 'YES'
)
    ALTER TABLE dbo.bLoyalCarts ALTER COLUMN CartUid uniqueidentifier NOT NULL;
GO

IF NOT EXISTS (
    SELECT 1 FROM sys.key_constraints
    WHERE type = 'PK' AND parent_object_id = OBJECT_ID('dbo.bLoyalCarts')
)
    ALTER TABLE dbo.bLoyalCarts ADD CONSTRAINT PK_bLoyalCarts PRIMARY KEY CLUSTERED (CartUid);
GO
";

        // Composite index on bLoyalCarts(DeviceCode, StoreCode) for cart-lookup hot queries.
        string AddIndexTobLoyalCartsDeviceStoreCode = @"
IF EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalCarts_DeviceCode_StoreCode'
      AND object_id = OBJECT_ID('dbo.bLoyalCarts')
)
    DROP INDEX IX_bLoyalCarts_DeviceCode_StoreCode ON dbo.bLoyalCarts;

CREATE NONCLUSTERED INDEX IX_bLoyalCarts_DeviceCode_StoreCode
    ON dbo.bLoyalCarts (DeviceCode, StoreCode);
GO
";

        // Clustered index on bLoyalCartLines(CartUid); replaces single-column IX_bLoyalCartLines_CartUid.
        string AddIndexTobLoyalCartLines = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'CIX_bLoyalCartLines_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartLines')
)
    CREATE CLUSTERED INDEX CIX_bLoyalCartLines_CartUid
        ON dbo.bLoyalCartLines (CartUid);
GO

IF EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalCartLines_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartLines')
)
    DROP INDEX IX_bLoyalCartLines_CartUid ON dbo.bLoyalCartLines;
GO
";

        // Drop redundant two-column composite index on bLoyalCartLineDiscounts.
        string AddIndexTobLoyalCartLineDiscountsDiscountCartComposite = @"
IF EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalCartLineDiscounts_DiscountId_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartLineDiscounts')
)
    DROP INDEX IX_bLoyalCartLineDiscounts_DiscountId_CartUid
        ON dbo.bLoyalCartLineDiscounts;
GO
";

        /// <summary>
        /// Pairs with the drop just above and leaves bLoyalCartLineDiscounts clustered on CartUid;
        /// the cart procedures delete and copy its rows by CartUid. A table holds only one
        /// clustered index, so the CREATE needs the table to have none under another name, such as
        /// a clustered primary key. The clustered index is created first and the old IX_ index is
        /// dropped afterwards, in separate batches, so a failed create leaves the old index in
        /// place.
        /// </summary>
        string AddIndexTobLoyalCartLineDiscounts = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'CIX_bLoyalCartLineDiscounts_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartLineDiscounts')
)
    CREATE CLUSTERED INDEX CIX_bLoyalCartLineDiscounts_CartUid
        ON dbo.bLoyalCartLineDiscounts (CartUid);
GO

IF EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalCartLineDiscounts_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartLineDiscounts')
)
    DROP INDEX IX_bLoyalCartLineDiscounts_CartUid ON dbo.bLoyalCartLineDiscounts;
GO
";

        // Clustered index on bLoyalCartGiftAndLoyalty(CartUid).
        string AddIndexTobLoyalCartGiftAndLoyalty = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'CIX_bLoyalCartGiftAndLoyalty_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartGiftAndLoyalty')
)
    CREATE CLUSTERED INDEX CIX_bLoyalCartGiftAndLoyalty_CartUid
        ON dbo.bLoyalCartGiftAndLoyalty (CartUid);
GO

IF EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalCartGiftAndLoyalty_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalCartGiftAndLoyalty')
)
    DROP INDEX IX_bLoyalCartGiftAndLoyalty_CartUid ON dbo.bLoyalCartGiftAndLoyalty;
GO
";

        // bLoyalTransactions — (Submitted, CounterpointTicketDate), CounterpointDocId and CartUid indexes.
        string AddIndexTobLoyalTransactionsSubmittedDate = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalTransactions_Submitted_Date'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalTransactions_Submitted_Date
        ON dbo.bLoyalTransactions (Submitted, CounterpointTicketDate);
END
GO
";

        string AddIndexTobLoyalTransactionsDocId = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalTransactions_CounterpointDocId'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalTransactions_CounterpointDocId
        ON dbo.bLoyalTransactions (CounterpointDocId);
END
GO
";

        /// <summary>
        /// bLoyal_AFTER_PS_TE_COMMIT_DOC adds a bLoyalTransactions row only when four conditions
        /// hold: DOC_TYP and TKT_TYP are both T, DEP_ONLY_TKT is N, and a cart was found. It
        /// storesees that cart's CartUid here. It takes the cart from
        /// PS_DOC_HDR_EXT.USER_BLOYAL_CARTUID when that is set, and otherwise takes the first cart
        /// of the same store and station ordered by CartUid, locking that row with UPDLOCK before
        /// use.
        /// </summary>
        string AddIndexTobLoyalTransactionsCartUid = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalTransactions_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalTransactions_CartUid
        ON dbo.bLoyalTransactions (CartUid);
END
GO
";

        // bLoyalVoidedTransactions — same pattern as above.
        string AddIndexTobLoyalVoidedTransactionsSubmittedDate = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalVoidedTransactions_Submitted_Date'
      AND object_id = OBJECT_ID('dbo.bLoyalVoidedTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalVoidedTransactions_Submitted_Date
        ON dbo.bLoyalVoidedTransactions (Submitted, CounterpointTicketDate);
END
GO
";

        string AddIndexTobLoyalVoidedTransactionsDocId = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalVoidedTransactions_CounterpointDocId'
      AND object_id = OBJECT_ID('dbo.bLoyalVoidedTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalVoidedTransactions_CounterpointDocId
        ON dbo.bLoyalVoidedTransactions (CounterpointDocId);
END
GO
";

        /// <summary>
        /// Gives bLoyalVoidedTransactions the same CartUid key as IX_bLoyalTransactions_CartUid, so
        /// a cart's voided rows can be found the same way as its committed ones.
        /// </summary>
        string AddIndexTobLoyalVoidedTransactionsCartUid = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalVoidedTransactions_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalVoidedTransactions')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalVoidedTransactions_CartUid
        ON dbo.bLoyalVoidedTransactions (CartUid);
END
GO
";

        // bLoyalTransactionGiftAndLoyalty — CartUid and (IsSubmitted, Created) indexes.
        string AddIndexTobLoyalTransactionGiftAndLoyaltyCartUid = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalTransactionGiftAndLoyalty_CartUid'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactionGiftAndLoyalty')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalTransactionGiftAndLoyalty_CartUid
        ON dbo.bLoyalTransactionGiftAndLoyalty (CartUid);
END
GO
";

        /// <summary>
        /// IsSubmitted is the leading key, so the index can seek on IsSubmitted alone or on
        /// IsSubmitted with a Created range, but not on Created alone.
        /// bLoyal_AFTER_PS_TE_COMMIT_DOC fills this table by copying every bLoyalCartGiftAndLoyalty
        /// row of the cart, IsDeleted ones included, with Created set to the header's LST_MAINT_DT.
        /// IsSubmitted is not among the columns it inserts.
        /// </summary>
        string AddIndexTobLoyalTransactionGiftAndLoyaltyIsSubmittedCreated = @"
IF NOT EXISTS (
    SELECT 1 FROM sys.indexes
    WHERE name = 'IX_bLoyalTransactionGiftAndLoyalty_IsSubmitted_Created'
      AND object_id = OBJECT_ID('dbo.bLoyalTransactionGiftAndLoyalty')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_bLoyalTransactionGiftAndLoyalty_IsSubmitted_Created
        ON dbo.bLoyalTransactionGiftAndLoyalty (IsSubmitted, Created);
END
GO
";

        // ── bLoyalAfterCommit ───────────────────────────────────────────────────────
        string DropAndCreatebLoyalAfterCommitStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_AFTER_PS_TE_COMMIT_DOC')
BEGIN
    DROP PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_COMMIT_DOC]
END
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_COMMIT_DOC]
    @DocID     T_DOC_ID,
    @DocAction T_FLG
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    DECLARE @isLocalTx           BIT = 0;
    DECLARE @IsbLoyalEnabled     BIT;
    DECLARE @DocType             varchar(45);
    DECLARE @CartUid             varchar(45);
    DECLARE @CustNo              varchar(45);
    DECLARE @DeviceCode          varchar(45);
    DECLARE @StoreCode           varchar(45);
    DECLARE @TicketNo            varchar(45);
    DECLARE @TicketDate          DateTime2;
    DECLARE @SnippetProductCode  varchar(45);
    DECLARE @TicketType          varchar(45);
    DECLARE @IsDepositTicketType varchar(45);

    SELECT @DeviceCode          = h.STA_ID,  @StoreCode  = h.STR_ID,
           @CustNo              = h.CUST_NO, @DocType    = h.DOC_TYP,
           @TicketNo            = h.TKT_NO,  @TicketDate = h.LST_MAINT_DT,
           @TicketType          = h.TKT_TYP, @IsDepositTicketType = h.DEP_ONLY_TKT
    FROM VI_PS_DOC_HDR h
    INNER JOIN dbo.bLoyalEnabledStations s WITH (NOLOCK)
        ON s.StoreCode = h.STR_ID AND s.DeviceCode = h.STA_ID
    WHERE h.DOC_ID = @DocID
      AND h.DOC_TYP NOT IN ('O', 'L')
      AND h.TKT_TYP NOT IN ('A', 'I', 'O');

    IF (@DeviceCode IS NULL) RETURN;

    SELECT @IsbLoyalEnabled    = IsbLoyalEnabled,
           @SnippetProductCode = bLoyalSnippetProductCode
    FROM bLoyalConfiguration;

    IF (@IsbLoyalEnabled = 0) RETURN;

    DECLARE @CartUidFromExt uniqueidentifier;
    SELECT @CartUidFromExt = USER_BLOYAL_CARTUID
    FROM PS_DOC_HDR_EXT
    WHERE DOC_ID_EXT = @DocID;

    IF @@TRANCOUNT = 0
    BEGIN
        BEGIN TRANSACTION;
        SET @isLocalTx = 1;
    END

    IF @CartUidFromExt IS NOT NULL
        SET @CartUid = (SELECT CartUid FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
                        WHERE CartUid = @CartUidFromExt);
    ELSE
    BEGIN
        DECLARE @_TargetCartUidAC uniqueidentifier;
        SELECT TOP 1 @_TargetCartUidAC = CartUid
        FROM dbo.bLoyalCarts WITH (NOLOCK)
        WHERE StoreCode = @StoreCode AND DeviceCode = @DeviceCode
        ORDER BY CartUid;

        IF @_TargetCartUidAC IS NOT NULL
            SET @CartUid = (SELECT CartUid FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
                            WHERE CartUid = @_TargetCartUidAC);
    END

    BEGIN TRY

        IF (@DocType = 'T' AND @TicketType = 'T' AND @IsDepositTicketType = 'N'
            AND @CartUid IS NOT NULL)
        BEGIN
            INSERT INTO bLoyalTransactions (
                CounterpointTicketNumber, CounterpointDocId, CounterpointTicketDate,
                CustomerCode, CartUid, DeviceCode, StoreCode
            )
            VALUES (@TicketNo, @DocID, @TicketDate, @CustNo, @CartUid, @DeviceCode, @StoreCode);

            INSERT INTO bLoyalTransactionGiftAndLoyalty (
                CartUid, CounterpointTicketNumber, CounterpointLineSequenceNumber,
                CustomerCode, CardNumber, TenderCode, TransactionCode, Amount,
                PaymentSequenceNumber, IsNewGiftCard, IsDeleted, Created
            )
            SELECT CartUid, @TicketNo, CounterpointLineSequenceNumber, CustomerCode,
                   CardNumber, TenderCode, TransactionCode, Amount,
                   PaymentSequenceNumber, IsNewGiftCard, IsDeleted, @TicketDate
            FROM bLoyalCartGiftAndLoyalty
            WHERE CartUid = @CartUid;
        END

        IF (@DocType = 'R')
        BEGIN
            DECLARE @SequenceNo int;
            SET @SequenceNo = (SELECT TOP 1 Lin_Seq_No FROM PS_DOC_LIN
                               WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID);
            IF (@SequenceNo IS NULL OR @SequenceNo = 0)
            BEGIN
                IF @isLocalTx = 1 AND @@TRANCOUNT > 0 COMMIT TRANSACTION;
                RETURN;
            END

            DELETE PS_DOC_LIN_EXT    WHERE LIN_SEQ_NO_EXT IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID_EXT = @DocID;
            DELETE PS_DOC_DISC       WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID = @DocID;
            DELETE PS_DOC_LIN_PRICE  WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID = @DocID;
            DELETE PS_DOC_LIN_LOY    WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID = @DocID;
            DELETE PS_DOC_LIN_PROMPT WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID = @DocID;
            DELETE PS_DOC_LIN        WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID;
        END

        IF (@DocType = 'V' OR @DocType = 'T' OR @DocType = 'H'
            OR @DocType = 'Q' OR @DocType = 'O' OR @DocType = 'L')
        BEGIN
            DELETE dbo.bLoyalCarts              WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartLines          WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartLineDiscounts  WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartGiftAndLoyalty WHERE CartUid = @CartUid;
        END

        IF @isLocalTx = 1 COMMIT TRANSACTION;

    END TRY
    BEGIN CATCH
        IF @isLocalTx = 1 AND @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('AfterCommitDoc', ERROR_MESSAGE());
    END CATCH

END
GO
";

        // ── bLoyalOrphanCartCheck ───────────────────────────────────────────────────
        string DropAndCreatebLoyalOrphanCartCheckStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalOrphanCartCheck')
BEGIN
    DROP PROCEDURE [dbo].[bLoyalOrphanCartCheck]
END
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalOrphanCartCheck]
    @DocID            T_DOC_ID,
    @DeviceCode       varchar(45),
    @StoreCode        varchar(45),
    @CPCartUid        uniqueidentifier,
    @CartUid          uniqueidentifier OUTPUT,
    @IsCalculatedCart bit              OUTPUT,
    @CartCustCode     varchar(45)      OUTPUT,
    @CartCompany      varchar(225)     OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    DECLARE @_TargetCartUid uniqueidentifier;
    SELECT TOP 1 @_TargetCartUid = CartUid
    FROM dbo.bLoyalCarts WITH (NOLOCK)
    WHERE DeviceCode = @DeviceCode AND StoreCode = @StoreCode
    ORDER BY CartUid;

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('OrphanCartCheck', CONCAT('DIAG Lookup: DeviceCode=', @DeviceCode, ' StoreCode=', @StoreCode,
        ' CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL'),
        ' TargetCartUid=', ISNULL(CAST(@_TargetCartUid AS varchar(36)), 'not found')));

    IF @_TargetCartUid IS NOT NULL
        SELECT @CartUid          = CartUid,
               @IsCalculatedCart = IsCalculatedCart,
               @CartCustCode     = CustomerCode,
               @CartCompany      = CustomerCompany
        FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
        WHERE CartUid = @_TargetCartUid;

    IF (@IsCalculatedCart = 1 AND (@CPCartUid IS NULL OR @CartUid != @CPCartUid))
    BEGIN
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('OrphanCartCheck', CONCAT('DIAG Orphan delete: CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'NULL'),
            ' CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL')));

        DELETE dbo.bLoyalCarts              WHERE CartUid = @CartUid;
        DELETE dbo.bLoyalCartLines          WHERE CartUid = @CartUid;
        DELETE dbo.bLoyalCartLineDiscounts  WHERE CartUid = @CartUid;
        DELETE dbo.bLoyalCartGiftAndLoyalty WHERE CartUid = @CartUid;
        SET @CartUid = NULL; SET @IsCalculatedCart = NULL;
        SET @CartCustCode = NULL; SET @CartCompany = NULL;
    END
END
GO
";

        // ── bLoyalAfterUnCommit ─────────────────────────────────────────────────────
        string DropAndCreatebLoyalAfterUnCommitStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_AFTER_PS_TE_UNCOMMIT_DOC')
BEGIN
    DROP PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_UNCOMMIT_DOC]
END
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_UNCOMMIT_DOC]
    @DocID     T_DOC_ID,
    @DocAction T_FLG
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    DECLARE @IsbLoyalEnabled BIT;
    SET @IsbLoyalEnabled = (SELECT TOP 1 IsbLoyalEnabled FROM bLoyalConfiguration);
    IF (@IsbLoyalEnabled = 0)
        RETURN;

    DECLARE @DocType    varchar(45);
    DECLARE @CartUid    varchar(45);
    DECLARE @DeviceCode varchar(45);
    DECLARE @StoreCode  varchar(45);
    DECLARE @CustNo     varchar(45);
    DECLARE @TicketNo   varchar(45);
    DECLARE @TicketDate DateTime2;

    SELECT @DeviceCode = h.STA_ID, @StoreCode = h.STR_ID, @CustNo = h.CUST_NO,
           @DocType    = h.DOC_TYP, @TicketNo  = h.TKT_NO, @TicketDate = h.LST_MAINT_DT
    FROM PS_DOC_HDR h
    INNER JOIN dbo.bLoyalEnabledStations s WITH (NOLOCK)
        ON s.StoreCode = h.STR_ID AND s.DeviceCode = h.STA_ID
    WHERE h.DOC_ID = @DocID
      AND h.DOC_TYP NOT IN ('O', 'T', 'L')
      AND h.TKT_TYP NOT IN ('A', 'I', 'O');

    IF (@DeviceCode IS NULL) RETURN;

    BEGIN TRY

        IF (@DocAction = 'V')
        BEGIN
            SELECT @CartUid = CartUid
            FROM bLoyalTransactions
            WHERE CounterpointDocId = CAST(@DocID AS varchar(225));

            IF (@CartUid IS NOT NULL)
            BEGIN
                INSERT INTO bLoyalVoidedTransactions (
                    CounterpointTicketNumber, CounterpointDocId, CartUid,
                    CounterpointTicketDate, CustomerCode, DeviceCode, StoreCode
                )
                VALUES (@TicketNo, CAST(@DocID AS varchar(225)), @CartUid, @TicketDate, @CustNo, @DeviceCode, @StoreCode);
            END
        END

    END TRY
    BEGIN CATCH
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('AfterUncommitDoc', ERROR_MESSAGE());
    END CATCH
END
GO
";

        // ── bLoyalSetCalculatedCartToCounterpoint ───────────────────────────────────
        string DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCalculatedCartToCounterpoint')
BEGIN
    DROP PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
END
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
    @DocID                   T_DOC_ID,
    @CartUid                 UniqueIdentifier,
    @DeviceCode              varchar(45),
    @StoreCode               varchar(45),
    @TKTNo                   varchar(45),
    @DOC_TYP                 varchar(1),
    @bLoyalReasonCode        varchar(45),
    @bLoyalLineDiscountCode  varchar(45),
    @bLoyalOrderDiscountCode varchar(45),
    @GiftCardTendercode      varchar(45),
    @LoyaltyTenderCode       varchar(45)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE bLoyalCarts SET IsCalculatedCart = 0 WHERE CartUid = @CartUid;

    DECLARE @LineExternalId         int;
    DECLARE @ItemNo                 varchar(45);
    DECLARE @NewLineSeqNo           int;
    DECLARE @IsTaxable              bit;
    DECLARE @IsSalePrice            bit;
    DECLARE @IsOrder                bit;
    DECLARE @ItemPrice              money;
    DECLARE @PriceOverride          varchar(45);
    DECLARE @Dimension1             varchar(45);
    DECLARE @ItemStockLocationId    varchar(45);
    DECLARE @ItemPriceLocationId    varchar(45);
    DECLARE @LIN_TYP                varchar(1);

    SELECT TOP 1
        @ItemStockLocationId = STK_LOC_ID,
        @ItemPriceLocationId = PRC_LOC_ID
    FROM PS_STR_CFG_PS WHERE STR_ID = @StoreCode
    ORDER BY STK_LOC_ID;

    DECLARE @LoyaltyPointsTotal      int;
    DECLARE @LoyaltyPointsUsed       int;
    DECLARE @LoyaltyPointsAccrued    int;
    DECLARE @LoyaltyPointsStarting   int;
    DECLARE @LoyaltyCurrencyTotal    money;
    DECLARE @LoyaltyCurrencyUsed     money;
    DECLARE @LoyaltyCurrencyAccrued  money;
    DECLARE @LoyaltyCurrencyStarting money;

    SELECT
        @IsOrder                 = IsOrder,
        @LoyaltyPointsTotal      = LoyaltyPointsTotal,
        @LoyaltyPointsUsed       = LoyaltyPointsUsed,
        @LoyaltyPointsAccrued    = LoyaltyPointsAccrued,
        @LoyaltyPointsStarting   = LoyaltyPointsStarting,
        @LoyaltyCurrencyTotal    = LoyaltyCurrencyTotal,
        @LoyaltyCurrencyUsed     = LoyaltyCurrencyUsed,
        @LoyaltyCurrencyAccrued  = LoyaltyCurrencyAccrued,
        @LoyaltyCurrencyStarting = LoyaltyCurrencyStarting
    FROM bLoyalCarts WHERE CartUid = @CartUid;

    SELECT CartUid, ExternalId, ProductCode, Price, SalePrice,
           IsTaxable, IsSalePrice, ProductDimension1, ProductDimension2, ProductDimension3,
           Quantity, Weight, Cost
    INTO #TempLineTable
    FROM bLoyalCartLines WHERE CartUid = @CartUid;

    WHILE EXISTS (SELECT 1 FROM #TempLineTable)
    BEGIN
        SET @LIN_TYP = '';

        SET @LineExternalId = NULL;
        SET @ItemNo         = NULL;

        SELECT TOP 1
            @LineExternalId = ExternalId,
            @ItemPrice      = Price,
            @ItemNo         = ProductCode,
            @IsTaxable      = IsTaxable,
            @IsSalePrice    = IsSalePrice,
            @Dimension1     = ProductDimension1
        FROM #TempLineTable ORDER BY ExternalId;

        IF @ItemNo IS NULL OR @LineExternalId IS NULL
        BEGIN
            DELETE FROM #TempLineTable WHERE ProductCode IS NULL OR ExternalId IS NULL;
            CONTINUE;
        END

        IF EXISTS (SELECT 1 FROM PS_DOC_LIN WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineExternalId AND ITEM_NO = @ItemNo)
        BEGIN
            IF (@IsSalePrice = 1)
            BEGIN
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC = l.SalePrice, EXT_PRC = l.SalePrice * l.Quantity, CALC_PRC = l.SalePrice,
                    PRC_OVRD_REAS = @bLoyalReasonCode, ORIG_QTY = l.Quantity,
                    QTY_SOLD = l.Quantity,
                    QTY_DECS = (SELECT CAST(SQL_VARIANT_PROPERTY(l.Quantity, 'Scale') AS int)),
                    HAS_PRC_OVRD = 'Y'
                FROM #TempLineTable l
                WHERE l.ProductCode = @ItemNo AND DOC_ID = @DocID AND ITEM_NO = @ItemNo AND LIN_SEQ_NO = @LineExternalId
                  AND l.ExternalId = @LineExternalId;

                IF (@DOC_TYP != 'R')
                BEGIN
                    UPDATE PS_DOC_LIN_PRICE
                    SET UNIT_PRC = cl.SalePrice, QTY_PRCD = cl.Quantity
                    FROM #TempLineTable cl
                    WHERE LIN_SEQ_NO = @LineExternalId AND DOC_ID = @DocID
                      AND cl.ProductCode = @ItemNo AND cl.ExternalId = @LineExternalId;
                END
            END
            ELSE
            BEGIN
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC = cl.Price, CALC_PRC = cl.Price, ORIG_QTY = cl.Quantity,
                    QTY_SOLD = cl.Quantity,
                    QTY_DECS = (SELECT CAST(SQL_VARIANT_PROPERTY(cl.Quantity, 'Scale') AS int))
                FROM #TempLineTable cl
                WHERE ITEM_NO = @ItemNo AND DOC_ID = @DocID
                  AND cl.ProductCode = @ItemNo AND LIN_SEQ_NO = @LineExternalId AND cl.ExternalId = @LineExternalId;

                IF (@DOC_TYP != 'R')
                BEGIN
                    UPDATE PS_DOC_LIN_PRICE
                    SET UNIT_PRC = cl.Price, QTY_PRCD = cl.Quantity
                    FROM #TempLineTable cl
                    WHERE LIN_SEQ_NO = @LineExternalId AND DOC_ID = @DocID
                      AND cl.ProductCode = @ItemNo AND cl.ExternalId = @LineExternalId;
                END
            END

            IF (@IsTaxable = 0)
            BEGIN
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET TAX_AMT_ALLOC = '0', NORM_TAX_AMT_ALLOC = '0', IS_TXBL = 'N'
                WHERE DOC_ID = @DocID AND ITEM_NO = @ItemNo AND LIN_SEQ_NO = @LineExternalId;

                UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
            END
        END
        ELSE
        BEGIN
            IF (@ItemPrice != (SELECT TOP 1 PRC_1 FROM IM_ITEM i JOIN #TempLineTable t ON i.ITEM_NO = t.ProductCode WHERE t.ExternalId = @LineExternalId AND t.CartUid = @CartUid))
                SET @PriceOverride = 'Y';
            ELSE
                SET @PriceOverride = 'N';

            SET @LIN_TYP = (SELECT TOP 1 LIN_TYP FROM PS_DOC_LIN WHERE ITEM_NO = @ItemNo AND DOC_ID = @DocID);
            IF (@LIN_TYP = '' OR @LIN_TYP IS NULL) SET @LIN_TYP = 'S';

            INSERT INTO PS_DOC_LIN (
                DOC_ID, TKT_NO, STR_ID, STA_ID, STK_LOC_ID, PRC_LOC_ID,
                QTY_UNIT, LIN_TYP, HAS_PRC_OVRD, Unit_RETL_VAL, EXT_PRC,
                GROSS_EXT_PRC, CALC_PRC, CALC_EXT_PRC, UNIT_COST, REG_PRC,
                LIN_GUID, Item_NO, DESCR, ITEM_VEND_NO, QTY_SOLD, UNIT_WEIGHT,
                PRC, PRESUMED_COST, LIN_SEQ_NO, CATEG_COD, SUBCAT_COD,
                DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_DECS
            )
            SELECT @DocID, @TKTNo, @StoreCode, @DeviceCode,
                @ItemStockLocationId, @ItemPriceLocationId,
                i.STK_UNIT, @LIN_TYP, @PriceOverride,
                c.Price, c.Price, c.Price, c.Price, c.Price,
                c.Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR,
                i.ITEM_VEND_NO, c.Quantity, c.Weight, c.Price, c.Cost,
                @LineExternalId, i.CATEG_COD, i.SUBCAT_COD,
                c.ProductDimension1, c.ProductDimension2, c.ProductDimension3,
                (SELECT CAST(SQL_VARIANT_PROPERTY(c.Quantity, 'Scale') AS int))
            FROM #TempLineTable c
            JOIN IM_ITEM i ON c.ProductCode = i.Item_NO
            WHERE c.ProductCode = @ItemNo AND c.ExternalId = @LineExternalId
              AND c.CartUid = @CartUid AND i.ITEM_NO = c.ProductCode;

            DELETE FROM PS_DOC_LIN_PRICE WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineExternalId;

            INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
            SELECT @DocID, @LineExternalId, 'Price-1', l.Quantity, l.Price,
                   l.ProductDimension1, l.ProductDimension2, l.ProductDimension3
            FROM #TempLineTable l
            WHERE l.CartUid = @CartUid AND l.ProductCode = @ItemNo AND l.ExternalId = @LineExternalId;

            IF (@Dimension1 IS NOT NULL AND @Dimension1 != '')
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM PS_DOC_LIN_CELL WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineExternalId)
                BEGIN
                    INSERT INTO PS_DOC_LIN_CELL (DOC_ID, LIN_SEQ_NO, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_SOLD, ORIG_QTY, QTY_TO_REL)
                    SELECT @DocID, @LineExternalId,
                           l.ProductDimension1, l.ProductDimension2, l.ProductDimension3,
                           l.Quantity, l.Quantity, l.Quantity
                    FROM #TempLineTable l
                    WHERE l.CartUid = @CartUid AND l.ProductCode = @ItemNo AND l.ExternalId = @LineExternalId;
                END
            END
        END

        DELETE FROM #TempLineTable WHERE ProductCode = @ItemNo AND CartUid = @CartUid AND ExternalId = @LineExternalId;
    END

    IF (@IsOrder = 1)
    BEGIN
        UPDATE PS_DOC_LIN SET TAX_AMT_ALLOC = '0', NORM_TAX_AMT_ALLOC = '0', IS_TXBL = 'N', PRC_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
        UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
    END

    DECLARE @ProductCode            varchar(225);
    DECLARE @IsOrderDiscount        bit;
    DECLARE @DiscountLineExternalId int;
    DECLARE @DiscountSeqNo          int;

    SELECT CartUid, ProductCode, IsOrderDiscount, DiscountSequenceNumber,
           LineExternalId, CounterpointDiscountId, CounterpointDiscountCode,
           Discount, DiscountPercent
    INTO #TempDiscountTable
    FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND (CounterpointDiscountCode = @bLoyalLineDiscountCode
        OR CounterpointDiscountCode = @bLoyalOrderDiscountCode);

    DELETE d FROM PS_DOC_DISC d
    JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
    WHERE d.DOC_ID = @DocID
      AND (c.DISC_COD = @bLoyalLineDiscountCode OR c.DISC_COD = @bLoyalOrderDiscountCode);

    WHILE EXISTS (SELECT 1 FROM #TempDiscountTable)
    BEGIN
        SET @DiscountSeqNo = NULL;

        SELECT TOP 1
            @ProductCode            = ProductCode,
            @IsOrderDiscount        = IsOrderDiscount,
            @DiscountSeqNo          = DiscountSequenceNumber,
            @DiscountLineExternalId = LineExternalId
        FROM #TempDiscountTable ORDER BY DiscountSequenceNumber;

        IF @DiscountSeqNo IS NULL
        BEGIN
            DELETE FROM #TempDiscountTable WHERE DiscountSequenceNumber IS NULL;
            CONTINUE;
        END

        IF (@IsOrderDiscount = 0)
        BEGIN
            INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, LIN_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
            SELECT @DocID, @DiscountSeqNo, @DiscountLineExternalId, d.CounterpointDiscountId,
                   'L', 'A', d.Discount, d.DiscountPercent, 0
            FROM #TempDiscountTable d
            WHERE d.CartUid = @CartUid AND d.DiscountSequenceNumber = @DiscountSeqNo
              AND d.CounterpointDiscountCode = @bLoyalLineDiscountCode
              AND d.LineExternalId = @DiscountLineExternalId;
        END
        ELSE
        BEGIN
            INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
            SELECT @DocID, @DiscountSeqNo, d.CounterpointDiscountId,
                   'H', 'A', d.Discount, d.DiscountPercent, 0
            FROM #TempDiscountTable d
            WHERE d.CartUid = @CartUid AND d.DiscountSequenceNumber = @DiscountSeqNo
              AND d.CounterpointDiscountCode = @bLoyalOrderDiscountCode;
        END

        DELETE FROM #TempDiscountTable WHERE DiscountSequenceNumber = @DiscountSeqNo AND CartUid = @CartUid;
    END

    DECLARE @PaymentSequenceNumber int;
    DECLARE @Amount                money;
    DECLARE @TenderCode            varchar(45);
    DECLARE @CardNumber            varchar(45);
    DECLARE @PaymentType           varchar(1);

    SELECT PaymentSequenceNumber, Amount, TenderCode, CardNumber
    INTO #TempPaymentTable
    FROM bLoyalCartGiftAndLoyalty
    WHERE CartUid = @CartUid AND IsDeleted = 0 AND IsNewGiftCard = 0;

    DELETE a FROM PS_DOC_PMT_APPLY a
    INNER JOIN PS_DOC_PMT p ON p.PMT_SEQ_NO = a.PMT_SEQ_NO
    WHERE a.DOC_ID = @DocID AND p.DOC_ID = @DocID
      AND (p.PAY_COD = @GiftCardTendercode OR p.PAY_COD = @LoyaltyTenderCode);

    DELETE FROM PS_DOC_PMT WHERE DOC_ID = @DocID
      AND (PAY_COD = @GiftCardTendercode OR PAY_COD = @LoyaltyTenderCode);

    WHILE EXISTS (SELECT 1 FROM #TempPaymentTable)
    BEGIN
        SET @PaymentSequenceNumber = NULL;

        SELECT TOP 1
            @PaymentSequenceNumber = PaymentSequenceNumber,
            @Amount                = Amount,
            @TenderCode            = TenderCode,
            @CardNumber            = CardNumber
        FROM #TempPaymentTable ORDER BY PaymentSequenceNumber;

        IF @PaymentSequenceNumber IS NULL
        BEGIN
            DELETE FROM #TempPaymentTable WHERE PaymentSequenceNumber IS NULL;
            CONTINUE;
        END

        SET @PaymentType = CASE WHEN @Amount > 0 THEN 'T' ELSE 'C' END;

        INSERT INTO PS_DOC_PMT (DOC_ID, PMT_SEQ_NO, CARD_NO, PAY_COD_TYP, AMT, STR_ID, STA_ID, TKT_NO, PAY_COD, HOME_CURNCY_AMT, DESCR, CURNCY_COD, EXCH_LOSS, EDC_AUTH_FLG, PAY_DAT, PMT_LIN_TYP)
        SELECT @DocID, @PaymentSequenceNumber, @CardNumber,
               PAY_TYP, @Amount, @StoreCode, @DeviceCode, @TKTNo,
               PAY_COD, @Amount, DESCR, CURNCY_COD, 0, 'O',
               CONVERT(date, GETDATE()), @PaymentType
        FROM SY_PAY_COD WHERE PAY_COD = @TenderCode;

        INSERT INTO PS_DOC_PMT_APPLY (DOC_ID, PMT_SEQ_NO, APPL_TYP, AMT, HOME_CURNCY_AMT, EXCH_LOSS)
        VALUES (@DocID, @PaymentSequenceNumber, 'S', @Amount, @Amount, 0);

        DELETE FROM #TempPaymentTable WHERE PaymentSequenceNumber = @PaymentSequenceNumber;
    END

    IF (
        (@LoyaltyPointsStarting  > 0 OR @LoyaltyPointsTotal   > 0 OR @LoyaltyPointsUsed  != 0 OR @LoyaltyPointsAccrued  != 0)
        OR
        (@LoyaltyCurrencyStarting > 0 OR @LoyaltyCurrencyTotal > 0 OR @LoyaltyCurrencyUsed != 0 OR @LoyaltyCurrencyAccrued != 0)
    )
    BEGIN
        IF EXISTS (SELECT 1 FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID)
        BEGIN
            UPDATE PS_DOC_HDR_EXT
            SET USER_BLOYAL_LOY_PTS_STARTING = @LoyaltyPointsStarting,
                USER_BLOYAL_LOY_PTS_USED     = @LoyaltyPointsUsed,
                USER_BLOYAL_LOY_PTS_ACCRUED  = @LoyaltyPointsAccrued,
                USER_BLOYAL_LOY_PTS_TOTAL    = @LoyaltyPointsTotal,
                USER_BLOYAL_LOY_CUR_STARTING = @LoyaltyCurrencyStarting,
                USER_BLOYAL_LOY_CUR_USED     = @LoyaltyCurrencyUsed,
                USER_BLOYAL_LOY_CUR_ACCRUED  = @LoyaltyCurrencyAccrued,
                USER_BLOYAL_LOY_CUR_TOTAL    = @LoyaltyCurrencyTotal
            WHERE DOC_ID_EXT = @DocID;
        END
        ELSE
        BEGIN
            INSERT INTO PS_DOC_HDR_EXT (
                DOC_ID_EXT,
                USER_BLOYAL_LOY_PTS_STARTING, USER_BLOYAL_LOY_PTS_USED,
                USER_BLOYAL_LOY_PTS_ACCRUED,  USER_BLOYAL_LOY_PTS_TOTAL,
                USER_BLOYAL_LOY_CUR_STARTING, USER_BLOYAL_LOY_CUR_USED,
                USER_BLOYAL_LOY_CUR_ACCRUED,  USER_BLOYAL_LOY_CUR_TOTAL
            )
            VALUES (
                @DocID,
                @LoyaltyPointsStarting, @LoyaltyPointsUsed,
                @LoyaltyPointsAccrued,  @LoyaltyPointsTotal,
                @LoyaltyCurrencyStarting, @LoyaltyCurrencyUsed,
                @LoyaltyCurrencyAccrued,  @LoyaltyCurrencyTotal
            );
        END
    END

    UPDATE bLoyalCarts SET IsReadyForCalc = 0 WHERE CartUid = @CartUid;

END
GO
";

        // ── bLoyalRemoveSnippetProductFromTicket ───────────────────────────────────
        string DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalRemoveSnippetProductFromTicket')
BEGIN DROP PROCEDURE [dbo].[bLoyalRemoveSnippetProductFromTicket] END
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalRemoveSnippetProductFromTicket]
    @DocID              T_DOC_ID,
    @SnippetProductCode varchar(45)   -- supplied by caller; eliminates bLoyalConfiguration read
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @SequenceNo int;
    SET @SequenceNo = (SELECT TOP 1 Lin_Seq_No FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID);

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('RemoveSnippet', CONCAT('DIAG: DocID=', @DocID, ' SnippetCode=', ISNULL(@SnippetProductCode, 'NULL'), ' SeqNo=', ISNULL(CAST(@SequenceNo AS varchar(10)), 'not found')));

    IF (@SequenceNo IS NULL OR @SequenceNo = 0) RETURN;

    BEGIN TRY
        DELETE PS_DOC_LIN_EXT    WHERE LIN_SEQ_NO_EXT IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID_EXT = @DocID;
        DELETE PS_DOC_DISC       WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID     = @DocID;
        DELETE PS_DOC_LIN_PRICE  WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID     = @DocID;
        DELETE PS_DOC_LIN_LOY    WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID     = @DocID;
        DELETE PS_DOC_LIN_PROMPT WHERE LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE ITEM_NO = @SnippetProductCode AND DOC_ID = @DocID) AND DOC_ID     = @DocID;
        DELETE PS_DOC_LIN        WHERE ITEM_NO = @SnippetProductCode AND DOC_ID     = @DocID;
    END TRY
    BEGIN CATCH
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('RemoveSnippet', CONCAT('ERROR: ', LEFT(ERROR_MESSAGE(), 1900), ' | DocID=', @DocID, ' SeqNo=', ISNULL(CAST(@SequenceNo AS varchar(10)), 'NULL')));
        THROW;
    END CATCH
END
GO
";

        // ── bLoyalFindCustomer ──────────────────────────────────────────────────────
        string DropAndCreatebLoyalFindCustomerStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalFindCustomer')
BEGIN DROP PROCEDURE [dbo].[bLoyalFindCustomer] END
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalFindCustomer]
    @DocID                 T_DOC_ID,
    @DeviceCode            varchar(45),
    @StoreCode             varchar(45),
    @CPCustNum             varchar(45),       -- CUST_NO from PS_DOC_HDR
    @TktSalesRep           varchar(45),       -- SLS_REP from PS_DOC_HDR
    @CPCartUid             uniqueidentifier,  -- USER_BLOYAL_CARTUID from PS_DOC_HDR_EXT
    @CartUid               uniqueidentifier,  -- from bLoyalOrphanCartCheck OUTPUT
    @IsCalculatedCart      bit,               -- from bLoyalOrphanCartCheck OUTPUT
    @CartCustCode          varchar(45),       -- CustomerCode from bLoyalCarts (OrphanCartCheck OUTPUT)
    @CartCompany           varchar(225),      -- CustomerCompany from bLoyalCarts (OrphanCartCheck OUTPUT)
    @IsUseCustomerSalesRep bit,               -- from bLoyalConfiguration (read once in BEFORE_COMMIT)
    @CustomerSalesRep      varchar(45),       -- SLS_REP from AR_CUST (read once in BEFORE_COMMIT)
    @NameType              varchar(45)        -- CUST_NAM_TYP from AR_CUST (read once in BEFORE_COMMIT)
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('FindCustomer', CONCAT('DIAG Entry: DocID=', @DocID,
        ' CartCustCode=', ISNULL(@CartCustCode, 'NULL'),
        ' IsCalc=', ISNULL(CAST(@IsCalculatedCart AS varchar(1)), 'NULL'),
        ' CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL'),
        ' CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'NULL')));

    IF (@CartCustCode IS NULL OR @CartCustCode = ''
        OR @IsCalculatedCart IS NULL OR @IsCalculatedCart = 0
        OR @CPCartUid IS NULL OR @CPCartUid != @CartUid)
    BEGIN
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('FindCustomer', CONCAT('DIAG Early return: CartCustCode=', ISNULL(@CartCustCode, 'NULL'),
            ' IsCalc=', ISNULL(CAST(@IsCalculatedCart AS varchar(1)), 'NULL'),
            ' CPCartUidMatch=', CASE WHEN @CPCartUid IS NOT NULL AND @CartUid IS NOT NULL AND @CPCartUid = @CartUid THEN '1' ELSE '0' END));
        RETURN;
    END

    IF EXISTS (SELECT 1 FROM AR_CUST WHERE CUST_NO = @CartCustCode)
    BEGIN
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('FindCustomer', CONCAT('DIAG UPDATE AR_CUST: CartCustCode=', @CartCustCode, ' CartUid=', CAST(@CartUid AS varchar(36))));

        UPDATE dbo.PS_DOC_HDR
        SET CUST_NO = @CartCustCode,
            SLS_REP = CASE WHEN @CustomerSalesRep IS NOT NULL AND @CustomerSalesRep != '' AND @IsUseCustomerSalesRep = 1
                           THEN @CustomerSalesRep ELSE SLS_REP END
        WHERE DOC_ID = @DocID;

        UPDATE dbo.AR_CUST
        SET FST_NAM      = COALESCE(c.CustomerFirstName,   AR_CUST.FST_NAM),
            LST_NAM      = COALESCE(c.CustomerLastName,    AR_CUST.LST_NAM),
            EMAIL_ADRS_1 = COALESCE(c.CustomerEmail,       AR_CUST.EMAIL_ADRS_1),
            PHONE_1      = COALESCE(c.CustomerPhoneNumber, AR_CUST.PHONE_1),
            ADRS_1       = COALESCE(c.CustomerAddress,     AR_CUST.ADRS_1),
            ADRS_2       = COALESCE(c.CustomerAddress2,    AR_CUST.ADRS_2),
            CITY         = COALESCE(c.CustomerCity,        AR_CUST.CITY),
            STATE        = COALESCE(c.CustomerStateCode,   AR_CUST.STATE),
            CNTRY        = COALESCE(c.CustomerCountryCode, AR_CUST.CNTRY),
            ZIP_COD      = COALESCE(c.CustomerPostalCode,  AR_CUST.ZIP_COD),
            NAM = CASE
                      WHEN @NameType = 'B'
                           AND @CartCompany IS NOT NULL AND @CartCompany != ''
                           THEN c.CustomerCompany
                      WHEN @NameType IS NOT NULL AND @NameType != 'B'
                           AND c.CustomerFirstName IS NOT NULL AND c.CustomerFirstName != ''
                           THEN COALESCE(c.CustomerFirstName, '') + ' ' + COALESCE(c.CustomerLastName, '')
                      ELSE AR_CUST.NAM
                  END
        FROM dbo.AR_CUST
        JOIN (SELECT TOP 1 CustomerCode, CustomerFirstName, CustomerLastName, CustomerEmail,
                     CustomerPhoneNumber, CustomerAddress, CustomerAddress2, CustomerCity,
                     CustomerStateCode, CustomerCountryCode, CustomerPostalCode, CustomerCompany
              FROM bLoyalCarts WHERE CartUid = @CartUid AND CustomerCode = @CartCustCode
              ORDER BY CartUid) c ON c.CustomerCode = AR_CUST.CUST_NO
        WHERE AR_CUST.CUST_NO = @CartCustCode;
    END
    ELSE
    BEGIN
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('FindCustomer', CONCAT('DIAG INSERT AR_CUST: CartCustCode=', @CartCustCode, ' CartUid=', CAST(@CartUid AS varchar(36))));

        INSERT INTO dbo.AR_CUST (
            CUST_NO, NAM, FST_NAM, LST_NAM, CUST_TYP, EMAIL_ADRS_1,
            CATEG_COD, PROMPT_NAM_ADRS, STR_ID, ADRS_1, ADRS_2, CITY,
            STATE, ZIP_COD, CNTRY, PHONE_1, SLS_REP, CUST_NAM_TYP, NO_MAX_CHK_AMT
        )
        SELECT TOP 1
            c.CustomerCode,
            COALESCE(c.CustomerFirstName, '') + ' ' + COALESCE(c.CustomerLastName, ''),
            c.CustomerFirstName, c.CustomerLastName,
            'C', c.CustomerEmail, c.CustomerCategoryCode, 'S', c.StoreCode,
            c.CustomerAddress, c.CustomerAddress2, c.CustomerCity,
            c.CustomerStateCode, c.CustomerPostalCode, c.CustomerCountryCode,
            c.CustomerPhoneNumber, @TktSalesRep, 'P', 'Y'
        FROM bLoyalCarts c
        WHERE c.CartUid = @CartUid AND c.DeviceCode = @DeviceCode AND c.StoreCode = @StoreCode
        ORDER BY c.CartUid;

        UPDATE dbo.PS_DOC_HDR SET CUST_NO = @CartCustCode WHERE DOC_ID = @DocID;
    END

    IF NOT EXISTS (SELECT 1 FROM PS_DOC_CONTACT WHERE DOC_ID = @DocID)
        INSERT INTO PS_DOC_CONTACT (DOC_ID, CONTACT_ID) VALUES (@DocID, 1);

    UPDATE PS_DOC_CONTACT
    SET NAM = c.NAM, FST_NAM = c.FST_NAM, LST_NAM = c.LST_NAM, SALUTATION = c.SALUTATION,
        ADRS_1 = c.ADRS_1, ADRS_2 = c.ADRS_2, ADRS_3 = c.ADRS_3,
        CITY = c.CITY, STATE = c.STATE, ZIP_COD = c.ZIP_COD, CNTRY = c.CNTRY,
        PHONE_1 = c.PHONE_1, PHONE_2 = c.PHONE_2, NAM_TYP = c.CUST_NAM_TYP,
        EMAIL_ADRS_1 = c.EMAIL_ADRS_1, EMAIL_ADRS_2 = c.EMAIL_ADRS_2,
        CONTCT_1 = c.CONTCT_1, CONTCT_2 = c.CONTCT_2, FAX_1 = c.FAX_1, FAX_2 = c.FAX_2
    FROM AR_CUST c
    WHERE PS_DOC_CONTACT.DOC_ID = @DocID AND c.CUST_NO = @CartCustCode;
END
GO
";

        // ── bLoyalSetCounterpointTicketTobLoyalCart ─────────────────────────────────
        string DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCounterpointTicketTobLoyalCart')
BEGIN DROP PROCEDURE [dbo].[bLoyalSetCounterpointTicketTobLoyalCart] END
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalSetCounterpointTicketTobLoyalCart]
    @DocID                   T_DOC_ID,
    @CartUid                 UniqueIdentifier,
    @DeviceCode              varchar(45),
    @StoreCode               varchar(45),
    @bLoyalLineDiscountCode  varchar(45),  -- supplied by caller; eliminates bLoyalConfiguration read
    @bLoyalOrderDiscountCode varchar(45),
    @GiftCardTendercode      varchar(45),
    @LoyaltyTenderCode       varchar(45)
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM bLoyalCartLines WHERE CartUid = @CartUid;
    INSERT INTO bLoyalCartLines (CartUid, ProductCode, ProductName, Quantity, Weight, Price, PriceSource, ExternalId, ProductDimension1, ProductDimension2, ProductDimension3)
    SELECT @CartUid, l.ITEM_NO, l.DESCR, l.QTY_SOLD, l.UNIT_WEIGHT, l.PRC, 'Base', l.LIN_SEQ_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR
    FROM PS_DOC_LIN l WHERE l.DOC_ID = @DocID ORDER BY l.LIN_SEQ_NO;

    DELETE FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND CounterpointDiscountCode != @bLoyalLineDiscountCode
      AND CounterpointDiscountCode != @bLoyalOrderDiscountCode;

    -- Line discounts
    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 0, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NOT NULL AND d.APPLY_TO = 'L'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode;

    -- Order discounts
    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 1, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NULL AND d.APPLY_TO = 'H'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode;

    DELETE PS_DOC_DISC WHERE APPLY_TO = 'H' AND DOC_ID = @DocID AND LIN_SEQ_NO IS NOT NULL;

    UPDATE bLoyalCartGiftAndLoyalty SET IsDeleted = 1
    WHERE CartUid = @CartUid AND IsNewGiftCard = 0
      AND (TenderCode = @GiftCardTendercode OR TenderCode = @LoyaltyTenderCode)
      AND NOT EXISTS (SELECT 1 FROM PS_DOC_PMT p WHERE p.PMT_SEQ_NO = bLoyalCartGiftAndLoyalty.PaymentSequenceNumber AND p.PAY_COD = TenderCode AND p.DOC_ID = @DocID);

    UPDATE bLoyalCarts SET IsReadyForCalc = 1 WHERE CartUid = @CartUid;
END
GO
";

        // ── bLoyal_BEFORE_PS_TE_COMMIT_DOC ──────────────────────────────────────────
        string DropAndCreatebLoyalBeforeCommitStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_BEFORE_PS_TE_COMMIT_DOC')
BEGIN DROP PROCEDURE [dbo].[bLoyal_BEFORE_PS_TE_COMMIT_DOC] END
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyal_BEFORE_PS_TE_COMMIT_DOC]
    @DocID     T_DOC_ID,
    @DocAction T_FLG
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @DeviceCode            varchar(45);
    DECLARE @StoreCode             varchar(45);
    DECLARE @CustNo                varchar(45);
    DECLARE @TktSalesRep           varchar(45);
    DECLARE @TktNo                 varchar(45);
    DECLARE @DocTyp                varchar(1);
    DECLARE @TktTyp                varchar(1);
    DECLARE @DepOnlyTkt            varchar(1);

    SELECT @DeviceCode = h.STA_ID, @StoreCode = h.STR_ID, @CustNo = h.CUST_NO,
           @TktSalesRep = h.SLS_REP, @TktNo = h.TKT_NO, @DocTyp = h.DOC_TYP,
           @TktTyp = h.TKT_TYP, @DepOnlyTkt = h.DEP_ONLY_TKT
    FROM VI_PS_DOC_HDR h
    INNER JOIN dbo.bLoyalEnabledStations s WITH (NOLOCK)
        ON s.StoreCode = h.STR_ID AND s.DeviceCode = h.STA_ID
    WHERE h.DOC_ID = @DocID
      AND h.DOC_TYP NOT IN ('O', 'T', 'L')
      AND h.TKT_TYP NOT IN ('A', 'I', 'O');

    IF (@DeviceCode IS NULL) RETURN;

    DECLARE @CPCartUid uniqueidentifier;

    SELECT @CPCartUid = USER_BLOYAL_CARTUID FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID;

    DECLARE @IsbLoyalEnabled       bit;
    DECLARE @SnippetProductCode    varchar(45);
    DECLARE @IsUseCustomerSalesRep bit;
    DECLARE @LineDiscCode          varchar(45);
    DECLARE @OrderDiscCode         varchar(45);
    DECLARE @ReasonCode            varchar(45);
    DECLARE @GiftCardTender        varchar(45);
    DECLARE @LoyaltyTender         varchar(45);

    SELECT @IsbLoyalEnabled       = IsbLoyalEnabled,
           @SnippetProductCode    = bLoyalSnippetProductCode,
           @IsUseCustomerSalesRep = IsUseCustomerSalesRep,
           @LineDiscCode          = bLoyalLineDiscountCode,
           @OrderDiscCode         = bLoyalOrderDiscountCode,
           @ReasonCode            = bLoyalCounterpointReasonCode,
           @GiftCardTender        = bLoyalCounterpointGiftCardTenderCode,
           @LoyaltyTender         = bLoyalCounterpointLoyaltyTenderCode
    FROM bLoyalConfiguration;

    IF (@IsbLoyalEnabled = 0) RETURN;

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('BeforeCommitDoc', CONCAT('DIAG Entry: DocID=', @DocID, ' DocTyp=', @DocTyp, ' Device=', @DeviceCode, ' Store=', @StoreCode, ' CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL')));

    DECLARE @CustomerSalesRep varchar(45);
    DECLARE @NameType         varchar(45);

    IF (@CustNo IS NOT NULL AND @CustNo != '')
        SELECT @CustomerSalesRep = SLS_REP, @NameType = CUST_NAM_TYP
        FROM AR_CUST WHERE CUST_NO = @CustNo;

    EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID, @SnippetProductCode;

    DECLARE @CartUid          uniqueidentifier;
    DECLARE @IsCalculatedCart bit;
    DECLARE @CartCustCode     varchar(45);
    DECLARE @CartCompany      varchar(225);

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('BeforeCommitDoc', CONCAT('DIAG SnippetRemoval done: DocID=', @DocID, ' SnippetCode=', ISNULL(@SnippetProductCode, 'NULL')));

    BEGIN TRY
        BEGIN TRANSACTION;

        EXEC dbo.bLoyalOrphanCartCheck
             @DocID, @DeviceCode, @StoreCode, @CPCartUid,
             @CartUid OUTPUT, @IsCalculatedCart OUTPUT,
             @CartCustCode OUTPUT, @CartCompany OUTPUT;

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('BeforeCommitDoc', CONCAT('DIAG OrphanCheck: CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'NULL'),
            ' IsCalc=', ISNULL(CAST(@IsCalculatedCart AS varchar(1)), 'NULL'),
            ' CartCust=', ISNULL(@CartCustCode, 'NULL')));

        IF @CartCustCode IS NOT NULL AND @CartCustCode != ''
        BEGIN
            SET @CustNo = @CartCustCode;
            SELECT @CustomerSalesRep = SLS_REP, @NameType = CUST_NAM_TYP
            FROM AR_CUST WHERE CUST_NO = @CartCustCode;
        END

        EXEC dbo.bLoyalFindCustomer
             @DocID, @DeviceCode, @StoreCode, @CustNo, @TktSalesRep,
             @CPCartUid, @CartUid, @IsCalculatedCart,
             @CartCustCode, @CartCompany,
             @IsUseCustomerSalesRep, @CustomerSalesRep, @NameType;

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('BeforeCommitDoc', CONCAT('DIAG FindCustomer done: DocID=', @DocID, ' CustNo=', ISNULL(@CustNo, 'NULL')));

        EXEC dbo.bLoyalCalculateCart
             @DocID, @DeviceCode, @StoreCode, @CustNo, @TktSalesRep,
             @CPCartUid, @TktNo, @DocTyp, @NameType,
             @LineDiscCode, @OrderDiscCode, @ReasonCode, @GiftCardTender, @LoyaltyTender;

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('BeforeCommitDoc', CONCAT('DIAG CalculateCart done: DocID=', @DocID, ' CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'NULL')));

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('BeforeCommitDoc', CONCAT('ERROR: ', LEFT(ERROR_MESSAGE(), 1800),
            ' | DocID=', ISNULL(@DocID, 'NULL'),
            ' | CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL'),
            ' | CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'NULL'),
            ' | IsCalc=', ISNULL(CAST(@IsCalculatedCart AS varchar(1)), 'NULL'),
            ' | CartCust=', ISNULL(@CartCustCode, 'NULL')));
        THROW;
    END CATCH
END
GO
";

        // ── bLoyalCalculateCart ─────────────────────────────────────────────────────
        string DropAndCreatebLoyalCalculateCartStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalCalculateCart')
BEGIN
    DROP PROCEDURE [dbo].[bLoyalCalculateCart]
END
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalCalculateCart]
    @DocID          T_DOC_ID,
    @DeviceCode     varchar(45),
    @StoreCode      varchar(45),
    @CustNo         varchar(45),
    @SalesRep       varchar(45),
    @CPCartUid      uniqueidentifier,
    @TKTNo          varchar(45),
    @DOC_TYP        varchar(1),
    @NameType       varchar(45),
    @LineDiscCode   varchar(45),
    @OrderDiscCode  varchar(45),
    @ReasonCode     varchar(45),
    @GiftCardTender varchar(45),
    @LoyaltyTender  varchar(45)
AS
BEGIN
    SET NOCOUNT ON;
    SET ANSI_WARNINGS ON;

    DECLARE @CartUid                            UniqueIdentifier;
    DECLARE @CounterpointPaymentSequenceNumber  int;
    DECLARE @CounterpointPaymentTotal           money;
    DECLARE @IsCalculatedCart                   bit;

    SELECT
        @CounterpointPaymentSequenceNumber = COALESCE(MAX(PMT_SEQ_NO), 0),
        @CounterpointPaymentTotal          = COALESCE(SUM(AMT), 0)
    FROM PS_DOC_PMT
    WHERE DOC_ID = @DocID;

    DECLARE @_TargetCartUid2 uniqueidentifier;
    SELECT TOP 1 @_TargetCartUid2 = CartUid
    FROM dbo.bLoyalCarts WITH (NOLOCK)
    WHERE DeviceCode = @DeviceCode AND StoreCode = @StoreCode
    ORDER BY CartUid;

    IF @_TargetCartUid2 IS NOT NULL
        SELECT @CartUid          = CartUid,
               @IsCalculatedCart = IsCalculatedCart
        FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
        WHERE CartUid = @_TargetCartUid2;

    INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
    VALUES ('CalculateCart', CONCAT('DIAG CartLookup: DeviceCode=', @DeviceCode, ' StoreCode=', @StoreCode,
        ' CPCartUid=', ISNULL(CAST(@CPCartUid AS varchar(36)), 'NULL'),
        ' CartUid=', ISNULL(CAST(@CartUid AS varchar(36)), 'not found'),
        ' IsCalc=', ISNULL(CAST(@IsCalculatedCart AS varchar(1)), 'NULL')));

    IF (@CartUid IS NULL)
    BEGIN
        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('CalculateCart', CONCAT('DIAG INSERT new cart: DocID=', @DocID, ' DeviceCode=', @DeviceCode, ' CustNo=', ISNULL(@CustNo, 'NULL')));

        SET @CartUid = NEWID();

        INSERT INTO bLoyalCarts (
            CartUid, DeviceCode, StoreCode, CustomerCode, CustomerCategoryCode,
            CustomerFirstName, CustomerLastName, CustomerAddress, CustomerAddress2,
            CustomerCity, CustomerPostalCode, CustomerStateCode, CustomerCountryCode,
            CustomerEmail, CustomerPhoneNumber, CustomerCompany, SalesRep,
            CounterpointPaymentSequenceNumber, CounterpointPaymentTotal
        )
        SELECT
            @CartUid, @DeviceCode, @StoreCode,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.CUST_NO       ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.CATEG_COD     ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.FST_NAM       ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.LST_NAM       ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.ADRS_1        ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.ADRS_2        ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.CITY          ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.ZIP_COD       ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.STATE         ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.CNTRY         ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.EMAIL_ADRS_1  ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN c.PHONE_1       ELSE NULL END,
            CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' AND @NameType = 'B' THEN c.NAM ELSE NULL END,
            @SalesRep, @CounterpointPaymentSequenceNumber, @CounterpointPaymentTotal
        FROM (SELECT 1 AS Dummy) d
        LEFT JOIN AR_CUST c ON c.CUST_NO = @CustNo AND @CustNo IS NOT NULL AND @CustNo != '';

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('CalculateCart', CONCAT('DIAG INSERT bLoyalCarts result: RowsAffected=', @@ROWCOUNT, ' NewCartUid=', CAST(@CartUid AS varchar(36))));
    END
    ELSE
    BEGIN
        DECLARE @t_CUST_NO       varchar(45),  @t_CATEG_COD     varchar(45),
                @t_FST_NAM       varchar(45),  @t_LST_NAM       varchar(45),
                @t_ADRS_1        varchar(225), @t_ADRS_2        varchar(225),
                @t_CITY          varchar(225), @t_ZIP_COD       varchar(225),
                @t_STATE         varchar(45),  @t_CNTRY         varchar(45),
                @t_EMAIL_ADRS_1  varchar(225), @t_PHONE_1       varchar(45),
                @t_NAM           varchar(225);

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('CalculateCart', CONCAT('DIAG UPDATE existing cart: DocID=', @DocID, ' CartUid=', CAST(@CartUid AS varchar(36)), ' CustNo=', ISNULL(@CustNo, 'NULL')));

        IF (@CustNo IS NOT NULL AND @CustNo != '')
            SELECT @t_CUST_NO = CUST_NO,  @t_CATEG_COD = CATEG_COD,  @t_FST_NAM = FST_NAM,
                   @t_LST_NAM = LST_NAM,  @t_ADRS_1    = ADRS_1,     @t_ADRS_2  = ADRS_2,
                   @t_CITY    = CITY,     @t_ZIP_COD   = ZIP_COD,    @t_STATE   = STATE,
                   @t_CNTRY   = CNTRY,    @t_EMAIL_ADRS_1 = EMAIL_ADRS_1, @t_PHONE_1 = PHONE_1,
                   @t_NAM     = NAM
            FROM AR_CUST WHERE CUST_NO = @CustNo;

        UPDATE dbo.bLoyalCarts
        SET
            IsReadyForCalc                    = 0,
            SalesRep                          = @SalesRep,
            CounterpointPaymentSequenceNumber = @CounterpointPaymentSequenceNumber,
            CounterpointPaymentTotal          = @CounterpointPaymentTotal,
            CustomerCode         = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_CUST_NO       ELSE CustomerCode        END,
            CustomerCategoryCode = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_CATEG_COD     ELSE CustomerCategoryCode END,
            CustomerFirstName    = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_FST_NAM       ELSE CustomerFirstName    END,
            CustomerLastName     = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_LST_NAM       ELSE CustomerLastName     END,
            CustomerAddress      = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_ADRS_1        ELSE CustomerAddress      END,
            CustomerAddress2     = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_ADRS_2        ELSE CustomerAddress2     END,
            CustomerCity         = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_CITY          ELSE CustomerCity         END,
            CustomerPostalCode   = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_ZIP_COD       ELSE CustomerPostalCode   END,
            CustomerStateCode    = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_STATE         ELSE CustomerStateCode    END,
            CustomerCountryCode  = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_CNTRY         ELSE CustomerCountryCode  END,
            CustomerEmail        = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_EMAIL_ADRS_1  ELSE CustomerEmail        END,
            CustomerPhoneNumber  = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN @t_PHONE_1       ELSE CustomerPhoneNumber  END,
            CustomerCompany      = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' AND @NameType = 'B' THEN @t_NAM ELSE CustomerCompany END
        WHERE CartUid = @CartUid;

        INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
        VALUES ('CalculateCart', CONCAT('DIAG UPDATE bLoyalCarts result: RowsAffected=', @@ROWCOUNT, ' CartUid=', CAST(@CartUid AS varchar(36))));
    END

    IF EXISTS (SELECT 1 FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID)
        UPDATE PS_DOC_HDR_EXT SET USER_BLOYAL_CARTUID = @CartUid WHERE DOC_ID_EXT = @DocID;
    ELSE
        INSERT INTO PS_DOC_HDR_EXT (DOC_ID_EXT, USER_BLOYAL_CARTUID) VALUES (@DocID, @CartUid);

    IF (@IsCalculatedCart IS NULL OR @IsCalculatedCart = 0)
        EXEC bLoyalSetCounterpointTicketTobLoyalCart @DocID, @CartUid, @DeviceCode, @StoreCode,
             @LineDiscCode, @OrderDiscCode, @GiftCardTender, @LoyaltyTender;
    ELSE
        EXEC bLoyalSetCalculatedCartToCounterpoint @DocID, @CartUid, @DeviceCode, @StoreCode,
             @TKTNo, @DOC_TYP, @ReasonCode, @LineDiscCode, @OrderDiscCode, @GiftCardTender, @LoyaltyTender;

    UPDATE bLoyalCarts
    SET CounterpointTicketTotal = COALESCE((SELECT SAL_TOT FROM VI_PS_DOC_HDR WHERE DOC_ID = @DocID), 0)
    WHERE CartUid = @CartUid;

END
GO
";
    }
}
