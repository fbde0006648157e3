/*
 * Builds one database update as a single SQL script: it records version 1.1.9 in bLoyalMigrations,
 * adds a nullable configuration column and a cart-id index, then drops and recreates ten stored
 * procedures. The procedures form one chain around the POS ticket commit.
 * bLoyal_BEFORE_PS_TE_COMMIT_DOC strips helper items, attaches the cart's customer through
 * bLoyalFindCustomer, hands the cart to bLoyalCalculateCart and, when the customer changed,
 * re-prices lines through bLoyalGetMixMatchContribution and bLoyalGetCounterpointPrice. The AFTER
 * hooks record or void the sale, and bLoyalSetCounterpointTicketTobLoyalCart copies a ticket into
 * the cart tables the others read. Each piece after the version row first checks for what it
 * creates or drops, so a second run ends in the same schema.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Holds only SQL text in private string fields and executes nothing itself; the overrides
    /// below expose the version triple and the joined script.
    /// </summary>
    public class Migration_1_1_9 : Migration
    {
        /// <summary>
        /// Major, Minor and Revision are interpolated into the first statement of Query, so the row
        /// it inserts into bLoyalMigrations reads (1, 1, 9).
        /// </summary>
        public override int Major => 1;
        public override int Minor => 1;
        public override int Revision => 9;

        /// <summary>
        /// Rebuilt on every read by plain concatenation, with no separator, so each field opens
        /// with a line break and a GO line. That puts the version INSERT in a batch of its own and
        /// starts each CREATE PROCEDURE at the top of its batch, as SQL Server requires. GO is a
        /// client-side batch separator, not T-SQL, so the text works only when split at those
        /// lines. Procedures come after the ones they call: bLoyalRemoveSnippetProductFromTicket
        /// before both commit hooks, bLoyalGetMixMatchContribution before
        /// bLoyalGetCounterpointPrice before bLoyalGetCounterpointPricesForCustomer, and
        /// bLoyalFindCustomer before the before-commit hook.
        /// </summary>
        public override string Query => $@"Insert bLoyalMigrations (Major, Minor, Revision) Values ({Major}, {Minor}, {Revision});" 
            + AddCalculateNoteProductColumn 
            + AddCartUidIndexToDocHdrExt 
            + DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure
            + DropAndCreatebLoyalGetMixMatchContributionStoredProcedure 
            + DropAndCreatebLoyalGetCounterpointPriceStoredProcedure 
            + DropAndCreatebLoyalGetCounterpointPricesForCustomerStoredProcedure 
            + DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure 
            + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure 
            + DropAndCreatebLoyalFindCustomerStoredProcedure  
            + DropAndCreatebLoyalBeforeCommitStoredProcedure
            + DropAndCreatebLoyalAfterCommitStoredProcedure
            + DropAndCreatebLoyalAfterUnCommitStoredProcedure;

        #region SQL

        /// <summary>
        /// COL_LENGTH returns NULL while the column is missing, so the ALTER runs only once, and
        /// the column is nullable, so existing configuration rows need no default. Both commit
        /// hooks read this column through sp_executesql only after the same COL_LENGTH test, so
        /// they run whether or not this step has run. A NULL or empty value there means no note
        /// item is removed.
        /// </summary>
        private string AddCalculateNoteProductColumn = @"
GO

IF COL_LENGTH('dbo.bLoyalConfiguration', 'bLoyalCalculateNoteProductCode') IS NULL
    ALTER TABLE dbo.bLoyalConfiguration ADD bLoyalCalculateNoteProductCode varchar(225) NULL;
GO
";

        /// <summary>
        /// Creates the index only when USER_BLOYAL_CARTUID exists on PS_DOC_HDR_EXT and no index of
        /// this name is already on the table. The test is by name, so an index on the same column
        /// under another name does not stop this one from being created. When the column is absent,
        /// the step does nothing and raises no error.
        /// </summary>
        private string AddCartUidIndexToDocHdrExt = @"
GO

IF COL_LENGTH('dbo.PS_DOC_HDR_EXT', 'USER_BLOYAL_CARTUID') IS NOT NULL
   AND NOT EXISTS (SELECT * FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.PS_DOC_HDR_EXT') AND name = 'IX_PS_DOC_HDR_EXT_bLoyalCartUid')
    CREATE NONCLUSTERED INDEX IX_PS_DOC_HDR_EXT_bLoyalCartUid ON dbo.PS_DOC_HDR_EXT (USER_BLOYAL_CARTUID);
GO
";

        /// <summary>
        /// Works out the unit flag the way the POS pricing does: an empty unit or the stock unit is
        /// '0', and ALT_1_UNIT to ALT_5_UNIT are '1' to '5'. An unknown item, or one with no group,
        /// returns (NULL, 0); a known item in an unknown unit returns its group code with 0. The
        /// scale is NUMER / DENOM of the matched unit, and a zero denominator gives NULL and then
        /// 1.0. Example, basis 'W': 3 of a unit with NUMER 12, DENOM 1 and WEIGHT 0.5 gives 3 × 12
        /// × 0.5 = 18. Basis 'P' multiplies the quantity by the returned Price-1 without the scale,
        /// and any error gives 0.
        /// </summary>
        private string DropAndCreatebLoyalGetMixMatchContributionStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalGetMixMatchContribution')
    DROP PROCEDURE [dbo].[bLoyalGetMixMatchContribution]
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

-- A line's mix-and-match code and its contribution to that group's total, worked out the way
-- USP_PRICE_GET_PRICE works out the contribution of the line it prices (PART III): quantity,
-- weight, cube, Price-1 or an item numeric profile field, per IM_MIX_MATCH_COD.PRC_BASED_ON, in
-- the line's selling unit. @MixMatch is NULL for an item outside any mix-and-match group.
CREATE PROCEDURE [dbo].[bLoyalGetMixMatchContribution]
    @ItemNo    varchar(30),
    @Dim1      varchar(15),
    @Dim2      varchar(15),
    @Dim3      varchar(15),
    @QtyUnit   varchar(15),
    @Quantity  decimal(15,4),
    @StoreCode varchar(45),
    @MixMatch  varchar(10)    OUTPUT,
    @Contrib   decimal(19,4)  OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT @MixMatch = NULL, @Contrib = 0;

    DECLARE @UnitFlg varchar(1), @Scale decimal(19,8), @Basis varchar(1);
    SELECT @MixMatch = i.MIX_MATCH_COD,
           @UnitFlg  = CASE WHEN ISNULL(@QtyUnit, '') = '' OR @QtyUnit = i.STK_UNIT THEN '0'
                            WHEN @QtyUnit = i.ALT_1_UNIT THEN '1'
                            WHEN @QtyUnit = i.ALT_2_UNIT THEN '2'
                            WHEN @QtyUnit = i.ALT_3_UNIT THEN '3'
                            WHEN @QtyUnit = i.ALT_4_UNIT THEN '4'
                            WHEN @QtyUnit = i.ALT_5_UNIT THEN '5' END
    FROM IM_ITEM i WHERE i.ITEM_NO = @ItemNo;

    IF @MixMatch IS NULL OR @UnitFlg IS NULL
        RETURN;

    SELECT @Scale = CASE @UnitFlg WHEN '0' THEN 1.0
                                  WHEN '1' THEN ALT_1_NUMER / NULLIF(ALT_1_DENOM, 0)
                                  WHEN '2' THEN ALT_2_NUMER / NULLIF(ALT_2_DENOM, 0)
                                  WHEN '3' THEN ALT_3_NUMER / NULLIF(ALT_3_DENOM, 0)
                                  WHEN '4' THEN ALT_4_NUMER / NULLIF(ALT_4_DENOM, 0)
                                  WHEN '5' THEN ALT_5_NUMER / NULLIF(ALT_5_DENOM, 0) END
    FROM IM_ITEM WHERE ITEM_NO = @ItemNo;
    SELECT @Basis = PRC_BASED_ON FROM IM_MIX_MATCH_COD WHERE MIX_MATCH_COD = @MixMatch;

    IF @Basis = 'Q'
        SET @Contrib = @Quantity;
    ELSE IF @Basis IN ('W', 'C', '1', '2', '3', '4', '5')
        SELECT @Contrib = @Quantity * ISNULL(@Scale, 1.0) *
                          ISNULL(CASE @Basis WHEN 'W' THEN WEIGHT WHEN 'C' THEN CUBE
                                             WHEN '1' THEN PROF_NO_1 WHEN '2' THEN PROF_NO_2
                                             WHEN '3' THEN PROF_NO_3 WHEN '4' THEN PROF_NO_4
                                             WHEN '5' THEN PROF_NO_5 END, 0)
        FROM IM_ITEM WHERE ITEM_NO = @ItemNo;
    ELSE IF @Basis = 'P'
    BEGIN
        DECLARE @StkLoc varchar(10), @PrcLoc varchar(10), @T varchar(3), @P1 money, @P2 money, @P3 money,
                @P4 money, @P5 money, @P6 money, @Reg money, @Retl money, @C1 money, @C2 money, @C3 money, @C4 money;
        SELECT TOP 1 @StkLoc = STK_LOC_ID, @PrcLoc = PRC_LOC_ID
        FROM PS_STR_CFG_PS WHERE STR_ID = @StoreCode ORDER BY STK_LOC_ID;
        DECLARE @Cell1 varchar(15) = ISNULL(NULLIF(@Dim1, ''), '*'), @Cell2 varchar(15) = ISNULL(NULLIF(@Dim2, ''), '*'),
                @Cell3 varchar(15) = ISNULL(NULLIF(@Dim3, ''), '*');
        BEGIN TRY
            EXEC USP_GET_PRC_BASIS_VALUES @ItemNumber = @ItemNo,
                @Dim1Upr = @Cell1, @Dim2Upr = @Cell2, @Dim3Upr = @Cell3,
                @StkLocId = @StkLoc, @PrcLocId = @PrcLoc, @UnitFlag = @UnitFlg, @GetPrices = 'Y', @GetCosts = 'N',
                @Price1Type = @T OUTPUT, @Prc1 = @P1 OUTPUT, @Prc2 = @P2 OUTPUT, @Prc3 = @P3 OUTPUT,
                @Prc4 = @P4 OUTPUT, @Prc5 = @P5 OUTPUT, @Prc6 = @P6 OUTPUT, @RegPrc = @Reg OUTPUT,
                @UnitRetail = @Retl OUTPUT, @AvgCost = @C1 OUTPUT, @LstAvgCost = @C2 OUTPUT,
                @LstCost = @C3 OUTPUT, @StdCost = @C4 OUTPUT;
            SET @Contrib = @Quantity * ISNULL(@P1, 0);
        END TRY
        BEGIN CATCH
            SET @Contrib = 0;
        END CATCH
    END
END
GO
";

        private string DropAndCreatebLoyalGetCounterpointPriceStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalGetCounterpointPrice')
    DROP PROCEDURE [dbo].[bLoyalGetCounterpointPrice]
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

-- The price Counterpoint gives one line for a customer, from Counterpoint's own pricing
-- (USP_PRICE_GET_PRICE over an IM_PRC_WRK work row, as the register does). @Priced = 0 when the
-- line cannot be priced the way the register would (unknown item or unit, or any pricing error):
-- callers then keep what they have. A mix-and-match item is priced with its group's totals from the
-- ticket's other lines (bLoyalGetMixMatchContribution), as the register prices it.
-- @IsSalePrice = 1 when a promotional / special / contract price group set a price below the
-- regular price - the same test the capture uses for Counterpoint's own sale prices.
CREATE PROCEDURE [dbo].[bLoyalGetCounterpointPrice]
    @ItemNo            varchar(30),
    @Dim1              varchar(15),
    @Dim2              varchar(15),
    @Dim3              varchar(15),
    @QtyUnit           varchar(15),
    @Quantity          decimal(15,4),
    @OtherLinesItemQty decimal(15,4),   -- quantity of the same item on the ticket's OTHER lines
    @PriorLinesItemQty decimal(15,4),   -- quantity of the same item on the lines BEFORE this one
    @OtherLinesMixMatchTot decimal(19,4), -- the item's mix-and-match group total on the OTHER lines
    @PriorLinesMixMatchTot decimal(19,4), -- ... and on the lines BEFORE this one
    @CustNo            varchar(45),
    @StoreCode         varchar(45),
    @UnitPrice         money OUTPUT,
    @RegularPrice      money OUTPUT,
    @IsSalePrice       bit   OUTPUT,
    @Priced            bit   OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT @UnitPrice = NULL, @RegularPrice = NULL, @IsSalePrice = 0, @Priced = 0;

    DECLARE @StkUnit varchar(15), @MixMatch varchar(10), @UnitFlg varchar(1),
            @Weight decimal(15,4), @Cube decimal(15,4);

    SELECT @StkUnit  = i.STK_UNIT,
           @MixMatch = i.MIX_MATCH_COD,
           @Weight   = i.WEIGHT,
           @Cube     = i.CUBE,
           @UnitFlg  = CASE WHEN ISNULL(@QtyUnit, '') = '' OR @QtyUnit = i.STK_UNIT THEN '0'
                            WHEN @QtyUnit = i.ALT_1_UNIT THEN '1'
                            WHEN @QtyUnit = i.ALT_2_UNIT THEN '2'
                            WHEN @QtyUnit = i.ALT_3_UNIT THEN '3'
                            WHEN @QtyUnit = i.ALT_4_UNIT THEN '4'
                            WHEN @QtyUnit = i.ALT_5_UNIT THEN '5' END
    FROM IM_ITEM i WHERE i.ITEM_NO = @ItemNo;

    IF @StkUnit IS NULL OR @UnitFlg IS NULL OR ISNULL(@Quantity, 0) <= 0
        RETURN;

    DECLARE @StkLoc varchar(10), @PrcLoc varchar(10);
    SELECT TOP 1 @StkLoc = STK_LOC_ID, @PrcLoc = PRC_LOC_ID
    FROM PS_STR_CFG_PS WHERE STR_ID = @StoreCode ORDER BY STK_LOC_ID;

    DECLARE @Sess uniqueidentifier = NEWID(), @Lin uniqueidentifier = NEWID(), @Now datetime = GETDATE();
    DECLARE @Ext money, @QtyOnSale decimal(15,4), @ExtOnSale money, @Detail varchar(max),
            @Groups int, @Rules int, @Retail money, @Price1 money, @MMContrib decimal(19,4);

    BEGIN TRY
        INSERT INTO IM_PRC_WRK (SESS_ID, LIN_SESS_ID, STK_LOC_ID, PRC_LOC_ID, STR_ID, SAL_DT, SAL_DAT, SAL_TIM,
            SAL_DAY_OF_WEEK, ORIG_QTY, UNIT_FLG, UNIT_NAM, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, ITEM_NO, CUST_NO,
            PRC_1_TYP, MIX_MATCH_COD, EXT_WEIGHT, EXT_CUBE, ORIG_MIX_MATCH_GRP_TOT, ORIG_ITEM_TOT_QTY,
            ORIG_PRIOR_LIN_MIX_MATCH_GRP_TOT, ORIG_PRIOR_LIN_ITEM_TOT_QTY, ORIG_LIN_MIX_MATCH_CONTRIB)
        VALUES (@Sess, @Lin, @StkLoc, @PrcLoc, @StoreCode, @Now, dbo.fnDateOnly(@Now), dbo.fnTimeOnly(@Now),
            CAST(((DATEPART(weekday, @Now) + @@DATEFIRST - 1) % 7) + 1 AS varchar(1)),
            @Quantity, @UnitFlg, ISNULL(NULLIF(@QtyUnit, ''), @StkUnit),
            ISNULL(NULLIF(@Dim1, ''), '*'), ISNULL(NULLIF(@Dim2, ''), '*'), ISNULL(NULLIF(@Dim3, ''), '*'),
            @ItemNo, NULLIF(@CustNo, ''), 'I', @MixMatch,
            @Quantity * ISNULL(@Weight, 0), @Quantity * ISNULL(@Cube, 0),
            CASE WHEN @MixMatch IS NULL THEN 0 ELSE ISNULL(@OtherLinesMixMatchTot, 0) END, ISNULL(@OtherLinesItemQty, 0),
            CASE WHEN @MixMatch IS NULL THEN 0 ELSE ISNULL(@PriorLinesMixMatchTot, 0) END, ISNULL(@PriorLinesItemQty, 0), 0);

        EXEC USP_PRICE_GET_PRICE @SessionID = @Sess, @LineSessionID = @Lin, @DoMultiCellPrices = 'N',
            @UnitPrice = @UnitPrice OUTPUT, @ExtPrice = @Ext OUTPUT, @QtyOnSale = @QtyOnSale OUTPUT,
            @ExtPriceOnSale = @ExtOnSale OUTPUT, @PrcCalcDetail = @Detail OUTPUT,
            @GroupsChecked = @Groups OUTPUT, @RulesChecked = @Rules OUTPUT,
            @RegularPrice = @RegularPrice OUTPUT, @UnitRetailValue = @Retail OUTPUT,
            @Price1 = @Price1 OUTPUT, @ThisLineMixMatchContrib = @MMContrib OUTPUT;

        IF @UnitPrice IS NOT NULL
        BEGIN
            SET @Priced = 1;
            SET @IsSalePrice = CASE WHEN @RegularPrice IS NOT NULL AND @RegularPrice > @UnitPrice
                                     AND (@Detail LIKE '%GrpTyp=""P""%' OR @Detail LIKE '%GrpTyp=""S""%' OR @Detail LIKE '%GrpTyp=""C""%')
                                    THEN 1 ELSE 0 END;
        END
    END TRY
    BEGIN CATCH
        SELECT @UnitPrice = NULL, @RegularPrice = NULL, @IsSalePrice = 0, @Priced = 0;
        -- Counterpoint's rule searches keep a global cursor per connection: never leave one open.
        BEGIN TRY EXEC USP_PRICE_FIND_AN_APPLICABLE_RULE_IN_A_GRP_CLOSE_SEARCH; END TRY BEGIN CATCH END CATCH
        BEGIN TRY EXEC USP_PRICE_FIND_AN_APPLICABLE_RULE_GRP_CLOSE_SEARCH;      END TRY BEGIN CATCH END CATCH
    END CATCH

    BEGIN TRY
        DELETE FROM IM_PRC_WRK WHERE SESS_ID = @Sess;
    END TRY
    BEGIN CATCH
    END CATCH
END
GO
";

        /// <summary>
        /// Prices only cart lines with a positive quantity, a Base or NULL PriceSource and an
        /// ExternalId of one to nine digits, which always fits an int; Seq is that number, and
        /// RowNum follows it. Pass 1 must finish first, because pass 2 sums every other line's
        /// contribution. Example, item A on Seq 1, 2 and 3 with quantities 1, 2 and 1: for Seq 2,
        /// Other is 1 + 1 = 2 and Prior is 1. A sale line returns Price = regular and SalePrice =
        /// the POS price; any other line returns the POS price with SalePrice 0. The rollback runs
        /// only when this call opened the transaction.
        /// </summary>
        private string DropAndCreatebLoyalGetCounterpointPricesForCustomerStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalGetCounterpointPricesForCustomer')
    DROP PROCEDURE [dbo].[bLoyalGetCounterpointPricesForCustomer]
GO

SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

-- What Counterpoint will charge for each of the cart's lines once @CustNo is on the ticket, in the
-- capture's terms (Price / SalePrice / IsSalePrice). Used by the connector when the snippet attaches
-- a different customer: the engine calculated with the old customer's prices, so it calculates
-- again with these. Only lines Counterpoint prices itself are returned (not returns or cashier-set
-- prices), and only those that could be priced the way the register would. Cross-line inputs
-- (item quantity and mix-and-match group totals on the other / earlier lines) come from the cart's
-- own lines, as the register takes them from the ticket's.
-- Read-only by design: Counterpoint's pricing needs IM_PRC_WRK work rows, so everything runs in a
-- transaction that is ALWAYS rolled back - nothing is ever kept, even if the connection drops or the
-- caller times out (XACT_ABORT ON rolls it back then), and the only locks are on this call's own new
-- work rows, for the few milliseconds it runs.
CREATE PROCEDURE [dbo].[bLoyalGetCounterpointPricesForCustomer]
    @CartUid   uniqueidentifier,
    @CustNo    varchar(45),
    @StoreCode varchar(45)
AS
BEGIN
    SET NOCOUNT ON;
    SET LOCK_TIMEOUT 2000;
    SET XACT_ABORT ON;

    DECLARE @OwnTx bit = 0;
    IF @@TRANCOUNT = 0
    BEGIN
        BEGIN TRANSACTION;
        SET @OwnTx = 1;
    END

    DECLARE @Lines TABLE (RowNum int IDENTITY(1,1), ExternalId varchar(50), ItemNo varchar(30),
                          Dim1 varchar(15), Dim2 varchar(15), Dim3 varchar(15), QtyUnit varchar(15),
                          Qty decimal(15,4), Seq int, MixMatch varchar(10), MMContrib decimal(19,4));
    INSERT INTO @Lines (ExternalId, ItemNo, Dim1, Dim2, Dim3, QtyUnit, Qty, Seq)
    SELECT ExternalId, ProductCode, ProductDimension1, ProductDimension2, ProductDimension3, QtyUnit, Quantity,
           -- Guarded: SQL Server may evaluate this before the WHERE filter below.
           CASE WHEN ExternalId NOT LIKE '%[^0-9]%' AND LEN(ExternalId) BETWEEN 1 AND 9 THEN CAST(ExternalId AS int) END
    FROM bLoyalCartLines WITH (NOLOCK)
    WHERE CartUid = @CartUid
      AND Quantity > 0
      AND ISNULL(PriceSource, 'Base') = 'Base'
      AND ExternalId IS NOT NULL AND ExternalId <> '' AND ExternalId NOT LIKE '%[^0-9]%' AND LEN(ExternalId) <= 9
    ORDER BY CASE WHEN ExternalId NOT LIKE '%[^0-9]%' AND LEN(ExternalId) BETWEEN 1 AND 9 THEN CAST(ExternalId AS int) END;

    DECLARE @i int, @n int = (SELECT COUNT(*) FROM @Lines);
    DECLARE @ExtId varchar(50), @Item varchar(30), @D1 varchar(15), @D2 varchar(15), @D3 varchar(15),
            @Unit varchar(15), @Qty decimal(15,4), @Seq int, @MM varchar(10), @MMC decimal(19,4),
            @Other decimal(15,4), @Prior decimal(15,4), @OtherMM decimal(19,4), @PriorMM decimal(19,4),
            @UnitPrice money, @Reg money, @IsSale bit, @Ok bit;

    -- Pass 1: each line's mix-and-match group and contribution.
    SET @i = 1;
    WHILE @i <= @n
    BEGIN
        SELECT @Item = ItemNo, @D1 = Dim1, @D2 = Dim2, @D3 = Dim3, @Unit = QtyUnit, @Qty = Qty
        FROM @Lines WHERE RowNum = @i;
        EXEC dbo.bLoyalGetMixMatchContribution @Item, @D1, @D2, @D3, @Unit, @Qty, @StoreCode, @MM OUTPUT, @MMC OUTPUT;
        UPDATE @Lines SET MixMatch = @MM, MMContrib = @MMC WHERE RowNum = @i;
        SET @i = @i + 1;
    END

    -- Pass 2: price each line with the other lines' totals.
    DECLARE @Result TABLE (ExternalId varchar(50), Price money, SalePrice money, IsSalePrice bit);
    SET @i = 1;
    WHILE @i <= @n
    BEGIN
        SELECT @ExtId = ExternalId, @Item = ItemNo, @D1 = Dim1, @D2 = Dim2, @D3 = Dim3,
               @Unit = QtyUnit, @Qty = Qty, @Seq = Seq, @MM = MixMatch
        FROM @Lines WHERE RowNum = @i;

        SELECT @Other = ISNULL(SUM(Qty), 0) FROM @Lines WHERE ItemNo = @Item AND RowNum <> @i;
        SELECT @Prior = ISNULL(SUM(Qty), 0) FROM @Lines WHERE ItemNo = @Item AND Seq < @Seq;
        SELECT @OtherMM = ISNULL(SUM(MMContrib), 0) FROM @Lines WHERE @MM IS NOT NULL AND MixMatch = @MM AND RowNum <> @i;
        SELECT @PriorMM = ISNULL(SUM(MMContrib), 0) FROM @Lines WHERE @MM IS NOT NULL AND MixMatch = @MM AND Seq < @Seq;

        EXEC dbo.bLoyalGetCounterpointPrice @Item, @D1, @D2, @D3, @Unit, @Qty, @Other, @Prior, @OtherMM, @PriorMM,
             @CustNo, @StoreCode, @UnitPrice OUTPUT, @Reg OUTPUT, @IsSale OUTPUT, @Ok OUTPUT;

        IF @Ok = 1
            INSERT INTO @Result (ExternalId, Price, SalePrice, IsSalePrice)
            VALUES (@ExtId,
                    CASE WHEN @IsSale = 1 THEN @Reg ELSE @UnitPrice END,
                    CASE WHEN @IsSale = 1 THEN @UnitPrice ELSE 0 END,
                    @IsSale);

        SET @i = @i + 1;
    END

    -- @Result is a table variable, so it survives the rollback.
    IF @OwnTx = 1 AND @@TRANCOUNT > 0
        ROLLBACK TRANSACTION;

    SELECT ExternalId, Price, SalePrice, IsSalePrice FROM @Result;
END
GO
";

        private string DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure = @"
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
    @SnippetProductCode varchar(225)   -- the item to remove (0 quantity product or calculate note product)
AS
BEGIN
    SET NOCOUNT ON;

    IF (@SnippetProductCode IS NULL OR @SnippetProductCode = '') RETURN;

    -- Every line of the item: it can be rung more than once. (A single-value lookup errored on a
    -- second line, and that error failed the whole BEFORE_COMMIT.)
    DECLARE @Lines TABLE (LIN_SEQ_NO int PRIMARY KEY);
    INSERT INTO @Lines (LIN_SEQ_NO)
    SELECT LIN_SEQ_NO FROM PS_DOC_LIN WHERE DOC_ID = @DocID AND ITEM_NO = @SnippetProductCode;

    IF NOT EXISTS (SELECT 1 FROM @Lines) RETURN;

    -- Serial, grid-cell, kit and purchase-order rows (and their extension tables) also reference the
    -- line, so a serialized / gridded / kit item would otherwise fail the delete - and with it the
    -- whole BEFORE_COMMIT. Each only where the table exists in this Counterpoint version (dynamic SQL:
    -- a static reference to a missing table would error at run time).
    DECLARE @Child TABLE (Ord int PRIMARY KEY, Tbl sysname, DocCol sysname, SeqCol sysname);
    INSERT INTO @Child VALUES
        (1, 'PS_DOC_LIN_SER_EXT',    'DOC_ID_EXT', 'LIN_SEQ_NO_EXT'),
        (2, 'PS_DOC_LIN_SER_PROMPT', 'DOC_ID',     'LIN_SEQ_NO'),
        (3, 'PS_DOC_LIN_SER',        'DOC_ID',     'LIN_SEQ_NO'),
        (4, 'PS_DOC_LIN_CELL_EXT',   'DOC_ID_EXT', 'LIN_SEQ_NO_EXT'),
        (5, 'PS_DOC_LIN_CELL',       'DOC_ID',     'LIN_SEQ_NO'),
        (6, 'PS_DOC_LIN_KIT',        'DOC_ID',     'LIN_SEQ_NO'),
        (7, 'PS_DOC_LIN_PO',         'DOC_ID',     'LIN_SEQ_NO');

    DECLARE @Ord int = 1, @Tbl sysname, @DocCol sysname, @SeqCol sysname, @Sql nvarchar(1000);
    WHILE @Ord <= 7
    BEGIN
        SELECT @Tbl = Tbl, @DocCol = DocCol, @SeqCol = SeqCol FROM @Child WHERE Ord = @Ord;
        IF OBJECT_ID('dbo.' + @Tbl, 'U') IS NOT NULL
        BEGIN
            SET @Sql = N'DELETE x FROM dbo.' + QUOTENAME(@Tbl) + N' x JOIN dbo.PS_DOC_LIN l'
                     + N' ON l.DOC_ID = x.' + QUOTENAME(@DocCol) + N' AND l.LIN_SEQ_NO = x.' + QUOTENAME(@SeqCol)
                     + N' WHERE l.DOC_ID = @DocID AND l.ITEM_NO = @Item';
            EXEC sp_executesql @Sql, N'@DocID bigint, @Item varchar(225)', @DocID, @SnippetProductCode;
        END
        SET @Ord = @Ord + 1;
    END

    DELETE PS_DOC_LIN_EXT    WHERE DOC_ID_EXT = @DocID AND LIN_SEQ_NO_EXT IN (SELECT LIN_SEQ_NO FROM @Lines);
    DELETE PS_DOC_DISC       WHERE DOC_ID     = @DocID AND LIN_SEQ_NO     IN (SELECT LIN_SEQ_NO FROM @Lines);
    DELETE PS_DOC_LIN_PRICE  WHERE DOC_ID     = @DocID AND LIN_SEQ_NO     IN (SELECT LIN_SEQ_NO FROM @Lines);
    DELETE PS_DOC_LIN_LOY    WHERE DOC_ID     = @DocID AND LIN_SEQ_NO     IN (SELECT LIN_SEQ_NO FROM @Lines);
    DELETE PS_DOC_LIN_PROMPT WHERE DOC_ID     = @DocID AND LIN_SEQ_NO     IN (SELECT LIN_SEQ_NO FROM @Lines);
    DELETE PS_DOC_LIN        WHERE DOC_ID     = @DocID AND LIN_SEQ_NO     IN (SELECT LIN_SEQ_NO FROM @Lines);
END
GO
";
        /// <summary>
        /// Rebuilds the cart from the ticket on each call: all bLoyalCartLines for the cart are
        /// replaced, one per PS_DOC_LIN row, with LIN_SEQ_NO as ExternalId. Example: a line with
        /// REG_PRC 10.00 that a type P group priced at 8.00, and that is not a return or a cashier
        /// price, goes as Price 10.00, SalePrice 8.00, IsSalePrice 1, PriceSource Base; a cashier
        /// price goes as Specified at PRC. Discount rows with the two configured bLoyal codes are
        /// kept except on return lines, whose discounts are all copied again. It also deletes the
        /// ticket's line-level H discount rows except on returns, and flags gift or loyalty rows
        /// deleted when no ticket payment still matches them.
        /// </summary>
        private string DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCounterpointTicketTobLoyalCart')
    DROP PROCEDURE [dbo].[bLoyalSetCounterpointTicketTobLoyalCart]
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
    @bLoyalLineDiscountCode  varchar(45),
    @bLoyalOrderDiscountCode varchar(45),
    @GiftCardTendercode      varchar(45),
    @LoyaltyTenderCode       varchar(45)
AS
BEGIN
    SET NOCOUNT ON;

    -- Our own write-back stamps HAS_PRC_OVRD = 'Y' with this reason code. Lines carrying it
    -- are bLoyal's work, not a cashier override, so they must not be captured as 'Specified'.
    DECLARE @bLoyalReasonCode varchar(45);
    SELECT TOP 1 @bLoyalReasonCode = bLoyalCounterpointReasonCode FROM bLoyalConfiguration;

    DELETE FROM bLoyalCartLines WHERE CartUid = @CartUid;
    INSERT INTO bLoyalCartLines (CartUid, ProductCode, ProductName, Quantity, Weight, Price, SalePrice, IsSalePrice, PriceSource, ExternalId, ProductDimension1, ProductDimension2, ProductDimension3, QtyUnit)
    SELECT @CartUid, l.ITEM_NO, l.DESCR, l.QTY_SOLD, l.UNIT_WEIGHT,
           -- A validated return goes at the price Counterpoint refunds (taken from the original
           -- ticket), marked Specified so the engine does not reprice it; its discounts follow below.
           -- A line a Counterpoint promotional / special / contract price group priced below REG_PRC
           -- goes at REG_PRC with Counterpoint's price as its SALE PRICE (externally applied), which
           -- is what it is to Counterpoint: a price, never a PS_DOC_DISC discount. The engine keeps a
           -- sale price apart from discounts and runs its rules on the sale price, so a
           -- buy-one-get-one frees the item at Counterpoint's price and the paid one stays at it (it
           -- used to be sent as an external discount, which the engine dropped from the paid line -
           -- ticket 24-100862, 14.99 recorded and accrued against 7.50 paid). The RMH connector sends
           -- sale prices the same way.
           CASE WHEN ISNULL(l.IS_VAL_RET, 'N') = 'Y' THEN l.PRC
                WHEN sp.IsSalePrice = 1 THEN l.REG_PRC
                ELSE cp.CpPrc END,
           CASE WHEN sp.IsSalePrice = 1 THEN cp.CpPrc ELSE 0 END,
           sp.IsSalePrice,
           CASE WHEN ISNULL(l.IS_VAL_RET, 'N') = 'Y' THEN 'Specified'
                WHEN co.IsCashierOverride = 1 THEN 'Specified'
                ELSE 'Base' END,
           l.LIN_SEQ_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR, l.QTY_UNIT
    FROM PS_DOC_LIN l
    -- A price the cashier set: an override (HAS_PRC_OVRD without our reason code) or a price that
    -- must be entered at the register (USR_ENTD_PRC - gift cards, open-price items). Sent as
    -- Specified at the cashier's price (PRC), never as a sale price. Counterpoint's own figure stays
    -- in CALC_PRC and is meaningless here (ticket 24-100878: PRC 200.00 by hand, CALC_PRC 399.99;
    -- a gift card: PRC 100.00 entered, CALC_PRC 0.00).
    CROSS APPLY (SELECT CASE WHEN ISNULL(l.USR_ENTD_PRC, 'N') = 'Y' THEN 1
                             WHEN ISNULL(l.HAS_PRC_OVRD, 'N') = 'Y'
                              AND (@bLoyalReasonCode IS NULL OR @bLoyalReasonCode = ''
                                   OR ISNULL(l.PRC_OVRD_REAS, '') <> @bLoyalReasonCode)
                             THEN 1 ELSE 0 END AS IsCashierOverride) co
    -- Counterpoint's own price for the line. A line an earlier write-back locked (our reason
    -- code) keeps PRC at bLoyal's price, because HAS_PRC_OVRD stops the hold-and-recall from
    -- re-pricing it - but Counterpoint still recalculates CALC_PRC underneath (ticket 24-100841:
    -- PRC 14.99 locked, CALC_PRC 13.49 MEMBERS), so CALC_PRC is used there. Everywhere else PRC.
    CROSS APPLY (SELECT CASE WHEN ISNULL(l.HAS_PRC_OVRD, 'N') = 'Y'
                              AND ISNULL(@bLoyalReasonCode, '') <> ''
                              AND l.PRC_OVRD_REAS = @bLoyalReasonCode
                              AND l.CALC_PRC IS NOT NULL
                             THEN l.CALC_PRC ELSE l.PRC END AS CpPrc) cp
    -- The price group Counterpoint says set the price (PS_DOC_LIN_PRICE): a promotional, special
    -- or contract group. Only those make the price a sale price; a plain Price-1 line, a cashier's
    -- price and a gift card have none.
    OUTER APPLY (SELECT TOP 1 p.PRC_GRP_COD
                 FROM PS_DOC_LIN_PRICE p
                 WHERE p.DOC_ID = l.DOC_ID AND p.LIN_SEQ_NO = l.LIN_SEQ_NO
                   AND p.PRC_GRP_TYP IN ('P', 'S', 'C')
                 ORDER BY p.PRC_SEQ_NO) pg
    CROSS APPLY (SELECT CASE WHEN ISNULL(l.IS_VAL_RET, 'N') <> 'Y'
                              AND co.IsCashierOverride = 0
                              AND pg.PRC_GRP_COD IS NOT NULL
                              AND l.REG_PRC IS NOT NULL AND cp.CpPrc IS NOT NULL
                              AND l.REG_PRC > cp.CpPrc
                             THEN 1 ELSE 0 END AS IsSalePrice) sp
    WHERE l.DOC_ID = @DocID
    ORDER BY l.LIN_SEQ_NO;

    DELETE FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND CounterpointDiscountCode != @bLoyalLineDiscountCode
      AND CounterpointDiscountCode != @bLoyalOrderDiscountCode;

    -- A validated return line carries every discount Counterpoint copied from the original sale,
    -- bLoyal's own included (e.g. BLITDIS -14.99), plus its share of a prorated header discount,
    -- all stored negative with the negative quantity. They are sent as the line's externally
    -- applied discount so the engine sees what is actually refunded, and rebuilt from the ticket
    -- on every pass (a bLoyal-coded row saved by an earlier pass would otherwise double them).
    DELETE FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND LineExternalId IN (SELECT CAST(LIN_SEQ_NO AS varchar(20)) FROM PS_DOC_LIN
                             WHERE DOC_ID = @DocID AND ISNULL(IS_VAL_RET, 'N') = 'Y');

    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 0, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NOT NULL AND d.APPLY_TO IN ('L', 'H')
      AND d.LIN_SEQ_NO IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN
                           WHERE DOC_ID = @DocID AND ISNULL(IS_VAL_RET, 'N') = 'Y');

    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 0, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NOT NULL AND d.APPLY_TO = 'L'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode
      AND d.LIN_SEQ_NO NOT IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN
                               WHERE DOC_ID = @DocID AND ISNULL(IS_VAL_RET, 'N') = 'Y');

    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 1, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NULL AND d.APPLY_TO = 'H'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode;

    -- (Price-group pricing is no longer captured as a line discount off REG_PRC: it is the line's
    -- sale price, set on the line insert above.)

    DELETE PS_DOC_DISC WHERE APPLY_TO = 'H' AND DOC_ID = @DocID AND LIN_SEQ_NO IS NOT NULL
      AND LIN_SEQ_NO NOT IN (SELECT LIN_SEQ_NO FROM PS_DOC_LIN
                             WHERE DOC_ID = @DocID AND ISNULL(IS_VAL_RET, 'N') = 'Y');

    UPDATE bLoyalCartGiftAndLoyalty SET IsDeleted = 1
    WHERE CartUid = @CartUid AND IsNewGiftCard = 0
      AND (TenderCode = @GiftCardTendercode OR TenderCode = @LoyaltyTenderCode)
      AND NOT EXISTS (SELECT 1 FROM PS_DOC_PMT p WHERE p.PMT_SEQ_NO = bLoyalCartGiftAndLoyalty.PaymentSequenceNumber AND p.PAY_COD = TenderCode AND p.DOC_ID = @DocID);

    UPDATE bLoyalCarts SET IsReadyForCalc = 1 WHERE CartUid = @CartUid;
END
GO
";
        /// <summary>
        /// Does nothing unless the cart is calculated, names a customer and is the cart stamped on
        /// this ticket. A cart category or the configured default is kept only if AR_CATEG_COD has
        /// it. For an existing customer, a cart category equal to the default is dropped, so
        /// COALESCE keeps the customer's own. Text is trimmed and cut to column lengths, and an
        /// email over 50 characters is never written. For an existing customer, NAM follows
        /// CUST_NAM_TYP: 'B' takes a present company, and another type takes a present first name
        /// plus last name, so Ann and Lee give Ann Lee. A new customer comes only from a cart row
        /// of this device and store.
        /// </summary>
        private string DropAndCreatebLoyalFindCustomerStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalFindCustomer')
    DROP PROCEDURE [dbo].[bLoyalFindCustomer]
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

    IF (@CartCustCode IS NULL OR @CartCustCode = ''
        OR @IsCalculatedCart IS NULL OR @IsCalculatedCart = 0
        OR @CPCartUid IS NULL OR @CPCartUid != @CartUid)
        RETURN;

    -- The configured default category: used ONLY when creating a customer.
    DECLARE @DefaultCategCod varchar(45);
    SELECT TOP 1 @DefaultCategCod = NULLIF(LTRIM(RTRIM(bLoyalCustomerCategoryCode)), '')
    FROM bLoyalConfiguration WITH (NOLOCK);

    IF @DefaultCategCod IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM AR_CATEG_COD a WHERE a.CATEG_COD = @DefaultCategCod)
        SET @DefaultCategCod = NULL;

    DECLARE @CategCod varchar(45);
    SELECT TOP 1 @CategCod = NULLIF(LTRIM(RTRIM(c.CustomerCategoryCode)), '')
    FROM bLoyalCarts c WHERE c.CartUid = @CartUid ORDER BY c.CartUid;

    IF @CategCod IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM AR_CATEG_COD a WHERE a.CATEG_COD = @CategCod)
        SET @CategCod = NULL;

    DECLARE @First varchar(15), @Last varchar(25), @Nam varchar(40), @Company varchar(40), @Email varchar(225),
            @Phone varchar(25), @Adrs1 varchar(40), @Adrs2 varchar(40), @City varchar(20), @State varchar(10),
            @Zip varchar(15), @Cntry varchar(20), @CartStore varchar(45), @HasCart bit = 0;
    SELECT TOP 1
           @First = LEFT(LTRIM(RTRIM(c.CustomerFirstName)), 15),
           @Last = LEFT(LTRIM(RTRIM(c.CustomerLastName)), 25),
           @Company = LEFT(LTRIM(RTRIM(c.CustomerCompany)), 40),
           @Email = LTRIM(RTRIM(c.CustomerEmail)),
           @Phone = LEFT(LTRIM(RTRIM(c.CustomerPhoneNumber)), 25),
           @Adrs1 = LEFT(LTRIM(RTRIM(c.CustomerAddress)), 40),
           @Adrs2 = LEFT(LTRIM(RTRIM(c.CustomerAddress2)), 40),
           @City = LEFT(LTRIM(RTRIM(c.CustomerCity)), 20),
           @State = LEFT(LTRIM(RTRIM(c.CustomerStateCode)), 10),
           @Zip = LEFT(LTRIM(RTRIM(c.CustomerPostalCode)), 15),
           @Cntry = LEFT(LTRIM(RTRIM(c.CustomerCountryCode)), 20),
           @CartStore = c.StoreCode,
           @HasCart = 1
    FROM bLoyalCarts c
    WHERE c.CartUid = @CartUid AND c.CustomerCode = @CartCustCode
    ORDER BY c.CartUid;
    SET @Nam = LEFT(RTRIM(COALESCE(@First, '') + ' ' + COALESCE(@Last, '')), 40);

    IF EXISTS (SELECT 1 FROM AR_CUST WHERE CUST_NO = @CartCustCode)
    BEGIN
        IF @CategCod IS NOT NULL AND @DefaultCategCod IS NOT NULL AND @CategCod = @DefaultCategCod
            SET @CategCod = NULL;

        UPDATE dbo.PS_DOC_HDR
        SET CUST_NO = @CartCustCode,
            SLS_REP = CASE WHEN @CustomerSalesRep IS NOT NULL AND @CustomerSalesRep != '' AND @IsUseCustomerSalesRep = 1
                           THEN @CustomerSalesRep ELSE SLS_REP END
        WHERE DOC_ID = @DocID;

        -- Written only when a value actually changes: an UPDATE that changes nothing still holds the
        -- customer's row until Counterpoint's commit ends and fires AR_CUST's triggers (Multi-Site
        -- replication, e-commerce), on every sale for that customer at every station.
        -- EXCEPT compares NULLs as equal; BIN2 so a change of case alone is still written.
        IF @HasCart = 1
            UPDATE a
            SET FST_NAM      = n.FST_NAM,
                LST_NAM      = n.LST_NAM,
                EMAIL_ADRS_1 = n.EMAIL_ADRS_1,
                PHONE_1      = n.PHONE_1,
                ADRS_1       = n.ADRS_1,
                ADRS_2       = n.ADRS_2,
                CITY         = n.CITY,
                STATE        = n.STATE,
                CNTRY        = n.CNTRY,
                ZIP_COD      = n.ZIP_COD,
                CATEG_COD    = n.CATEG_COD,
                NAM          = n.NAM
            FROM dbo.AR_CUST a
            CROSS APPLY (SELECT
                FST_NAM      = @First,
                LST_NAM      = @Last,
                EMAIL_ADRS_1 = CASE WHEN LEN(@Email) > 50 THEN a.EMAIL_ADRS_1 ELSE @Email END,
                PHONE_1      = @Phone,
                ADRS_1       = @Adrs1,
                ADRS_2       = @Adrs2,
                CITY         = @City,
                STATE        = @State,
                CNTRY        = @Cntry,
                ZIP_COD      = @Zip,
                CATEG_COD    = COALESCE(@CategCod, a.CATEG_COD),
                NAM = CASE
                          WHEN @NameType = 'B' AND @CartCompany IS NOT NULL AND @CartCompany != ''
                               THEN @Company
                          WHEN @NameType IS NOT NULL AND @NameType != 'B' AND @First IS NOT NULL AND @First != ''
                               THEN @Nam
                          ELSE a.NAM
                      END) n
            WHERE a.CUST_NO = @CartCustCode
              AND EXISTS (SELECT n.FST_NAM COLLATE Latin1_General_BIN2, n.LST_NAM COLLATE Latin1_General_BIN2,
                                 n.EMAIL_ADRS_1 COLLATE Latin1_General_BIN2, n.PHONE_1 COLLATE Latin1_General_BIN2,
                                 n.ADRS_1 COLLATE Latin1_General_BIN2, n.ADRS_2 COLLATE Latin1_General_BIN2,
                                 n.CITY COLLATE Latin1_General_BIN2, n.STATE COLLATE Latin1_General_BIN2,
                                 n.CNTRY COLLATE Latin1_General_BIN2, n.ZIP_COD COLLATE Latin1_General_BIN2,
                                 n.CATEG_COD COLLATE Latin1_General_BIN2, n.NAM COLLATE Latin1_General_BIN2
                          EXCEPT
                          SELECT a.FST_NAM COLLATE Latin1_General_BIN2, a.LST_NAM COLLATE Latin1_General_BIN2,
                                 a.EMAIL_ADRS_1 COLLATE Latin1_General_BIN2, a.PHONE_1 COLLATE Latin1_General_BIN2,
                                 a.ADRS_1 COLLATE Latin1_General_BIN2, a.ADRS_2 COLLATE Latin1_General_BIN2,
                                 a.CITY COLLATE Latin1_General_BIN2, a.STATE COLLATE Latin1_General_BIN2,
                                 a.CNTRY COLLATE Latin1_General_BIN2, a.ZIP_COD COLLATE Latin1_General_BIN2,
                                 a.CATEG_COD COLLATE Latin1_General_BIN2, a.NAM COLLATE Latin1_General_BIN2);
    END
    ELSE
    BEGIN
        INSERT INTO dbo.AR_CUST (
            CUST_NO, NAM, FST_NAM, LST_NAM, CUST_TYP, EMAIL_ADRS_1,
            CATEG_COD, PROMPT_NAM_ADRS, STR_ID, ADRS_1, ADRS_2, CITY,
            STATE, ZIP_COD, CNTRY, PHONE_1, SLS_REP, CUST_NAM_TYP, NO_MAX_CHK_AMT
        )
        SELECT TOP 1
            c.CustomerCode, @Nam, @First, @Last, 'C',
            CASE WHEN LEN(@Email) > 50 THEN NULL ELSE @Email END,
            COALESCE(@CategCod, @DefaultCategCod), 'S', c.StoreCode,
            @Adrs1, @Adrs2, @City, @State, @Zip, @Cntry,
            @Phone, @TktSalesRep, 'P', 'Y'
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
        private string DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure = @"
GO

IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCalculatedCartToCounterpoint')
    DROP PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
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

    IF NOT EXISTS (SELECT 1 FROM bLoyalCarts WHERE CartUid = @CartUid)
        RETURN;

    DECLARE @IsOrder                 bit;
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

    DECLARE @ItemStockLocationId varchar(45);
    DECLARE @ItemPriceLocationId varchar(45);

    SELECT TOP 1
        @ItemStockLocationId = STK_LOC_ID,
        @ItemPriceLocationId = PRC_LOC_ID
    FROM PS_STR_CFG_PS WHERE STR_ID = @StoreCode
    ORDER BY STK_LOC_ID;

    DECLARE @TempLines TABLE (
        RowNum      int          IDENTITY(1,1),
        LineSeqNo   int          NOT NULL,
        ProductCode varchar(30)  NOT NULL,
        Price       money,
        SalePrice   money,
        IsTaxable   bit,
        IsSalePrice bit,
        Dim1        varchar(15),
        Dim2        varchar(15),
        Dim3        varchar(15),
        Quantity    decimal(15,4),
        Weight      decimal(15,4),
        Cost        money,
        QtyUnit     varchar(15)
    );

    INSERT INTO @TempLines (LineSeqNo, ProductCode, Price, SalePrice, IsTaxable, IsSalePrice,
                             Dim1, Dim2, Dim3, Quantity, Weight, Cost, QtyUnit)
    SELECT CAST(ExternalId AS int), ProductCode, Price, SalePrice, IsTaxable,
           CASE WHEN IsSalePrice = 1 OR (SalePrice > 0 AND SalePrice < Price) THEN 1 ELSE 0 END,
           ProductDimension1, ProductDimension2, ProductDimension3, Quantity, Weight, Cost, QtyUnit
    FROM bLoyalCartLines
    WHERE CartUid = @CartUid
      AND ProductCode IS NOT NULL
      AND ExternalId IS NOT NULL
      AND ExternalId <> ''
      AND ExternalId NOT LIKE '%[^0-9]%';

    DECLARE @TotalLines     int          = (SELECT COUNT(*) FROM @TempLines);
    DECLARE @RowNum         int          = 1;
    DECLARE @LineSeqNo      int;
    DECLARE @ProductCode    varchar(30);
    DECLARE @Price          money;
    DECLARE @SalePrice      money;
    DECLARE @IsTaxable      bit;
    DECLARE @IsSalePrice    bit;
    DECLARE @Quantity       decimal(15,4);
    DECLARE @Weight         decimal(15,4);
    DECLARE @Cost           money;
    DECLARE @Dim1           varchar(15);
    DECLARE @Dim2           varchar(15);
    DECLARE @Dim3           varchar(15);
    DECLARE @QtyUnit        varchar(15);
    DECLARE @LinType        varchar(5);
    DECLARE @InsertPrice    money;
    DECLARE @HasTaxOverride bit          = 0;
    DECLARE @TargetSeq      int;
    DECLARE @Mode           char(1);
    DECLARE @SeqRemap TABLE (OldSeq int PRIMARY KEY, NewSeq int);
    DECLARE @Claimed  TABLE (Seq int PRIMARY KEY);
    -- Lines written at the engine's sale price (Counterpoint's price-group price, sent as the sale
    -- price). An engine discount on one was worked out on that price, so it is never lifted to
    -- REG_PRC below.
    DECLARE @SalePriceLines TABLE (Seq int PRIMARY KEY);

    -- Validated returns (IS_VAL_RET = 'Y') are refunded at the price Counterpoint took from the
    -- original ticket. bLoyal must never reprice, re-discount or re-tax them, so they are
    -- claimed up front: no engine line can update them, and the discount, price-override and
    -- tax writes below all skip them.
    DECLARE @ReturnLines TABLE (Seq int PRIMARY KEY, ItemNo varchar(30));
    INSERT INTO @ReturnLines (Seq, ItemNo)
    SELECT LIN_SEQ_NO, ITEM_NO FROM PS_DOC_LIN
    WHERE DOC_ID = @DocID AND ISNULL(IS_VAL_RET, 'N') = 'Y';

    INSERT INTO @Claimed (Seq) SELECT Seq FROM @ReturnLines;

    DECLARE @HasReturnLines bit =
        CASE WHEN EXISTS (SELECT 1 FROM @ReturnLines) THEN 1 ELSE 0 END;

    -- Release the price locks an EARLIER pass of this proc set. One sale can run the write-back
    -- several times (each hold-and-recall commits), and our discount rows are rebuilt every
    -- pass while the locks were not, so a line bLoyal no longer discounts stayed pinned at the
    -- old price. With two identical lines the discount can move to the other line between
    -- passes, leaving both locked (ticket 24-100840: 14.99 instead of 13.49). The sale-price
    -- path and @OverriddenLines below re-lock whatever this pass still overrides; a line left
    -- unlocked gets Counterpoint's own price back when it re-prices after the commit.
    -- Only our own reason code: a cashier's price override is never touched.
    IF ISNULL(@bLoyalReasonCode, '') <> ''
        UPDATE PS_DOC_LIN
        SET HAS_PRC_OVRD = 'N', PRC_OVRD_REAS = NULL
        WHERE DOC_ID = @DocID
          AND HAS_PRC_OVRD = 'Y'
          AND PRC_OVRD_REAS = @bLoyalReasonCode
          AND LIN_SEQ_NO NOT IN (SELECT Seq FROM @ReturnLines);

    WHILE @RowNum <= @TotalLines
    BEGIN
        SELECT @LineSeqNo   = LineSeqNo,   @ProductCode = ProductCode,
               @Price       = Price,       @SalePrice   = SalePrice,
               @IsTaxable   = IsTaxable,   @IsSalePrice = IsSalePrice,
               @Quantity    = Quantity,    @Weight      = Weight,
               @Cost        = Cost,        @QtyUnit     = QtyUnit,
               @Dim1        = Dim1,        @Dim2        = Dim2,        @Dim3 = Dim3
        FROM @TempLines WHERE RowNum = @RowNum;

        -- The engine's copy of a validated-return line: leave it alone. Without this it would
        -- find no unclaimed line to update and be INSERTED as a new line.
        IF @Quantity < 0 AND EXISTS (SELECT 1 FROM @ReturnLines WHERE ItemNo = @ProductCode)
        BEGIN
            SET @RowNum = @RowNum + 1;
            CONTINUE;
        END

        SET @TargetSeq = NULL;
        SET @Mode = NULL;

        IF EXISTS (SELECT 1 FROM PS_DOC_LIN
                   WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode
                     AND (@QtyUnit IS NULL OR ISNULL(QTY_UNIT, '') = @QtyUnit))
           AND NOT EXISTS (SELECT 1 FROM @Claimed WHERE Seq = @LineSeqNo)
        BEGIN
            SET @TargetSeq = @LineSeqNo;
            SET @Mode = 'U';
        END
        ELSE
        BEGIN
            SELECT TOP 1 @TargetSeq = LIN_SEQ_NO
            FROM PS_DOC_LIN
            WHERE DOC_ID = @DocID AND ITEM_NO = @ProductCode
              AND ISNULL(DIM_1_UPR, '') = ISNULL(@Dim1, '')
              AND ISNULL(DIM_2_UPR, '') = ISNULL(@Dim2, '')
              AND ISNULL(DIM_3_UPR, '') = ISNULL(@Dim3, '')
              AND (@QtyUnit IS NULL OR ISNULL(QTY_UNIT, '') = @QtyUnit)
              AND LIN_SEQ_NO NOT IN (SELECT Seq FROM @Claimed)
            ORDER BY LIN_SEQ_NO;

            IF @TargetSeq IS NOT NULL
                SET @Mode = 'U';
            ELSE
            BEGIN
                IF EXISTS (SELECT 1 FROM PS_DOC_LIN WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo)
                   OR EXISTS (SELECT 1 FROM @Claimed WHERE Seq = @LineSeqNo)
                    SET @TargetSeq = (SELECT ISNULL(MAX(s.Seq), 0) + 1 FROM (
                                          SELECT LIN_SEQ_NO AS Seq FROM PS_DOC_LIN WHERE DOC_ID = @DocID
                                          UNION ALL
                                          SELECT Seq FROM @Claimed) s);
                ELSE
                    SET @TargetSeq = @LineSeqNo;
                SET @Mode = 'I';
            END
        END

        IF @TargetSeq <> @LineSeqNo AND NOT EXISTS (SELECT 1 FROM @SeqRemap WHERE OldSeq = @LineSeqNo)
            INSERT INTO @SeqRemap (OldSeq, NewSeq) VALUES (@LineSeqNo, @TargetSeq);

        INSERT INTO @Claimed (Seq) VALUES (@TargetSeq);
        SET @LineSeqNo = @TargetSeq;

        IF @Mode = 'U'
        BEGIN
            IF @IsSalePrice = 1
            BEGIN
                -- Locked (HAS_PRC_OVRD with our reason code) only when the sale price is not the
                -- one Counterpoint calculated itself. A Counterpoint price-group price comes back
                -- from the engine as the sale price we sent; locking it marked every promotional
                -- line as a bLoyal price override although bLoyal had not changed it (ticket
                -- 24-100873), and an unlocked line re-prices after the commit to the same price.
                -- The right-hand sides all read the row as it was before this UPDATE, so CALC_PRC
                -- here is Counterpoint's figure.
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC                = @SalePrice,
                    EXT_PRC            = @SalePrice * @Quantity,
                    GROSS_EXT_PRC      = @SalePrice * @Quantity,
                    DISP_EXT_PRC       = @SalePrice * @Quantity,
                    GROSS_DISP_EXT_PRC = @SalePrice * @Quantity,
                    CALC_PRC           = @SalePrice,
                    CALC_EXT_PRC       = @SalePrice * @Quantity,
                    PRC_OVRD_REAS      = CASE WHEN CALC_PRC = @SalePrice THEN PRC_OVRD_REAS ELSE @bLoyalReasonCode END,
                    ORIG_QTY           = @Quantity,
                    QTY_SOLD           = @Quantity,
                    QTY_TO_REL         = @Quantity,
                    QTY_DECS           = CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int),
                    HAS_PRC_OVRD       = CASE WHEN CALC_PRC = @SalePrice THEN HAS_PRC_OVRD ELSE 'Y' END,
                    USR_ENTD_PRC       = CASE WHEN CALC_PRC = @SalePrice THEN USR_ENTD_PRC ELSE 'N' END
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;

                INSERT INTO @SalePriceLines (Seq) VALUES (@LineSeqNo);
            END
            ELSE
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC                = @Price,
                    CALC_PRC           = @Price,
                    EXT_PRC            = @Price * @Quantity,
                    GROSS_EXT_PRC      = @Price * @Quantity,
                    DISP_EXT_PRC       = @Price * @Quantity,
                    GROSS_DISP_EXT_PRC = @Price * @Quantity,
                    CALC_EXT_PRC       = @Price * @Quantity,
                    ORIG_QTY           = @Quantity,
                    QTY_SOLD           = @Quantity,
                    QTY_TO_REL         = @Quantity,
                    QTY_DECS           = CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int)
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;

            IF @DOC_TYP != 'R'
            BEGIN
                UPDATE PS_DOC_LIN_PRICE WITH (UPDLOCK, ROWLOCK)
                SET UNIT_PRC = CASE WHEN @IsSalePrice = 1 THEN @SalePrice ELSE @Price END,
                    QTY_PRCD = @Quantity
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo;

                IF @@ROWCOUNT = 0
                    INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
                    VALUES (@DocID, @LineSeqNo, 'Price-1', @Quantity, CASE WHEN @IsSalePrice = 1 THEN @SalePrice ELSE @Price END, @Dim1, @Dim2, @Dim3);
            END

            IF @IsTaxable = 0
            BEGIN
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET TAX_AMT_ALLOC      = '0',
                    NORM_TAX_AMT_ALLOC = '0',
                    IS_TXBL            = 'N'
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;
                SET @HasTaxOverride = 1;
            END
        END
        ELSE
        BEGIN
            SET @LinType = ISNULL(NULLIF(
                (SELECT TOP 1 LIN_TYP FROM PS_DOC_LIN
                 WHERE DOC_ID = @DocID AND ITEM_NO = @ProductCode), ''), 'S');

            -- A line the engine split off another (a buy-one-get-one on a quantity-2 line) arrives
            -- here as a new line. If it carries Counterpoint's sale price it is inserted at that
            -- price, unlocked, and kept off REG_PRC like any sale-price line; inserting it at Price
            -- (REG_PRC) left the free unit at 14.99 less 7.50 (ticket 24-50044). Any other price
            -- that differs from Price-1 is locked with our reason code, so the next capture does not
            -- take it for a cashier's override.
            SET @InsertPrice = CASE WHEN @IsSalePrice = 1 THEN ISNULL(@SalePrice, 0) ELSE @Price END;

            INSERT INTO PS_DOC_LIN (
                DOC_ID, TKT_NO, STR_ID, STA_ID, STK_LOC_ID, PRC_LOC_ID,
                QTY_UNIT, LIN_TYP, HAS_PRC_OVRD, PRC_OVRD_REAS, Unit_RETL_VAL,
                EXT_PRC, GROSS_EXT_PRC, DISP_EXT_PRC, GROSS_DISP_EXT_PRC,
                CALC_PRC, CALC_EXT_PRC, UNIT_COST, REG_PRC,
                LIN_GUID, Item_NO, DESCR, ITEM_VEND_NO,
                QTY_SOLD, ORIG_QTY, QTY_TO_REL, UNIT_WEIGHT,
                PRC, PRESUMED_COST, LIN_SEQ_NO, CATEG_COD, SUBCAT_COD,
                DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_DECS, USR_ENTD_PRC
            )
            SELECT
                @DocID, @TKTNo, @StoreCode, @DeviceCode,
                @ItemStockLocationId, @ItemPriceLocationId,
                COALESCE(NULLIF(@QtyUnit, ''), i.STK_UNIT), @LinType,
                CASE WHEN @IsSalePrice = 0 AND @Price != COALESCE(i.PRC_1, 0) THEN 'Y' ELSE 'N' END,
                CASE WHEN @IsSalePrice = 0 AND @Price != COALESCE(i.PRC_1, 0) THEN NULLIF(@bLoyalReasonCode, '') END,
                @InsertPrice,
                @InsertPrice * @Quantity, @InsertPrice * @Quantity, @InsertPrice * @Quantity, @InsertPrice * @Quantity,
                @InsertPrice, @InsertPrice * @Quantity, @Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR,
                i.ITEM_VEND_NO, @Quantity, @Quantity, @Quantity, @Weight, @InsertPrice, @Cost,
                @LineSeqNo, i.CATEG_COD, i.SUBCAT_COD,
                @Dim1, @Dim2, @Dim3,
                CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int), 'N'
            FROM IM_ITEM i WHERE i.ITEM_NO = @ProductCode;

            IF @@ROWCOUNT > 0
            BEGIN
                IF @IsSalePrice = 1
                    INSERT INTO @SalePriceLines (Seq) VALUES (@LineSeqNo);

                DELETE FROM PS_DOC_LIN_PRICE WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo;

                -- A line split off another carries that line's price record (price group, rule,
                -- justification), so Counterpoint's reports show the unit at its promotional price
                -- rather than at Price-1 (ticket 24-50045: TESTCUSTCA, Price-1 - 50%). The source is
                -- the same item, cell and unit already on the ticket, preferring one priced the same.
                -- Anything with no such line keeps the plain Price-1 record.
                INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_SEQ_NO, PRC_JUST_STR, PRC_GRP_TYP, PRC_GRP_COD,
                                              PRC_GRP_DESCR, PRC_RUL_SEQ_NO, PRC_RUL_DESCR, PRC_BRK_DESCR,
                                              QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
                SELECT TOP 1 @DocID, @LineSeqNo, 1, p.PRC_JUST_STR, p.PRC_GRP_TYP, p.PRC_GRP_COD,
                       p.PRC_GRP_DESCR, p.PRC_RUL_SEQ_NO, p.PRC_RUL_DESCR, p.PRC_BRK_DESCR,
                       @Quantity, @InsertPrice, @Dim1, @Dim2, @Dim3
                FROM PS_DOC_LIN s
                JOIN PS_DOC_LIN_PRICE p ON p.DOC_ID = s.DOC_ID AND p.LIN_SEQ_NO = s.LIN_SEQ_NO
                WHERE s.DOC_ID = @DocID AND s.LIN_SEQ_NO <> @LineSeqNo AND s.ITEM_NO = @ProductCode
                  -- A non-grid item's cell is '*' in Counterpoint; treat '*', empty and missing alike.
                  AND ISNULL(NULLIF(s.DIM_1_UPR, '*'), '') = ISNULL(NULLIF(@Dim1, '*'), '')
                  AND ISNULL(NULLIF(s.DIM_2_UPR, '*'), '') = ISNULL(NULLIF(@Dim2, '*'), '')
                  AND ISNULL(NULLIF(s.DIM_3_UPR, '*'), '') = ISNULL(NULLIF(@Dim3, '*'), '')
                  AND (@QtyUnit IS NULL OR ISNULL(s.QTY_UNIT, '') = @QtyUnit)
                ORDER BY CASE WHEN p.UNIT_PRC = @InsertPrice THEN 0 ELSE 1 END, s.LIN_SEQ_NO, p.PRC_SEQ_NO;

                IF @@ROWCOUNT = 0
                    INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
                    VALUES (@DocID, @LineSeqNo, 'Price-1', @Quantity, @InsertPrice, @Dim1, @Dim2, @Dim3);

                IF @Dim1 IS NOT NULL AND @Dim1 != '' AND @Dim1 != '*'
                    IF NOT EXISTS (SELECT 1 FROM PS_DOC_LIN_CELL WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo)
                        INSERT INTO PS_DOC_LIN_CELL (DOC_ID, LIN_SEQ_NO, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_SOLD, ORIG_QTY, QTY_TO_REL)
                        VALUES (@DocID, @LineSeqNo, @Dim1, @Dim2, @Dim3, @Quantity, @Quantity, @Quantity);
            END
        END

        SET @RowNum = @RowNum + 1;
    END

    IF @HasTaxOverride = 1
        UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;

    IF (@IsOrder = 1)
    BEGIN
        UPDATE PS_DOC_LIN
        SET TAX_AMT_ALLOC      = '0',
            NORM_TAX_AMT_ALLOC = '0',
            IS_TXBL            = 'N',
            PRC_OVRD_REAS      = CASE WHEN ISNULL(HAS_PRC_OVRD, 'N') = 'Y' THEN PRC_OVRD_REAS ELSE @bLoyalReasonCode END
        WHERE DOC_ID = @DocID
          AND LIN_SEQ_NO NOT IN (SELECT Seq FROM @ReturnLines);

        UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
    END

    SELECT CartUid, ProductCode, IsOrderDiscount, DiscountSequenceNumber,
           LineExternalId, CounterpointDiscountId, CounterpointDiscountCode,
           Discount, DiscountPercent,
           ROW_NUMBER() OVER (ORDER BY IsOrderDiscount, LineExternalId, DiscountSequenceNumber) AS SeqOffset
    INTO #TempDiscountTable
    FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND DiscountSequenceNumber IS NOT NULL
      AND (CounterpointDiscountCode = @bLoyalLineDiscountCode
        OR CounterpointDiscountCode = @bLoyalOrderDiscountCode);

    -- Not on a validated-return line: that row was copied from the original sale and is part of
    -- what the customer paid (24-100844: deleting the free buy-one-get-one item's 14.99 BLITDIS refunded it
    -- at full price).
    DELETE d FROM PS_DOC_DISC d
    JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
    WHERE d.DOC_ID = @DocID
      AND (c.DISC_COD = @bLoyalLineDiscountCode OR c.DISC_COD = @bLoyalOrderDiscountCode)
      AND (d.LIN_SEQ_NO IS NULL OR d.LIN_SEQ_NO NOT IN (SELECT Seq FROM @ReturnLines));
    -- ---------------------------------------------------------------------------------
    -- bLoyal is AUTHORITATIVE over Counterpoint pricing.
    --
    -- The capture hands the Loyalty Engine every Counterpoint discount (PS_DOC_DISC, manual
    -- and automatic alike) and every promotional/special price, so the engine calculates with
    -- full information. The connector writes a bLoyal discount row ONLY when the engine
    -- returned a discount it did NOT flag externally-applied - i.e. only when the engine
    -- overrode what Counterpoint had. So the presence of a row in #TempDiscountTable for a
    -- line IS the signal to replace Counterpoint's answer on that line.
    --
    -- Lines the engine agreed with produce no row here and are left completely untouched.
    -- ---------------------------------------------------------------------------------

    -- Lines the engine overrode: the target LIN_SEQ_NOs, resolved through @SeqRemap the same
    -- way the INSERTs below resolve them.
    DECLARE @OverriddenLines TABLE (LineSeqNo int PRIMARY KEY);
    INSERT INTO @OverriddenLines (LineSeqNo)
    SELECT DISTINCT COALESCE(r.NewSeq, CAST(t.LineExternalId AS int))
    FROM #TempDiscountTable t
    LEFT JOIN @SeqRemap r ON r.OldSeq = CAST(t.LineExternalId AS int)
    WHERE t.IsOrderDiscount = 0
      AND t.CounterpointDiscountCode = @bLoyalLineDiscountCode
      AND t.LineExternalId <> ''
      AND t.LineExternalId NOT LIKE '%[^0-9]%'
      AND EXISTS (SELECT 1 FROM PS_DOC_LIN l
                  WHERE l.DOC_ID = @DocID
                    AND l.LIN_SEQ_NO = COALESCE(r.NewSeq, CAST(t.LineExternalId AS int)));

    -- Never a validated-return line (see @ReturnLines).
    DELETE FROM @OverriddenLines WHERE LineSeqNo IN (SELECT Seq FROM @ReturnLines);

    -- Counterpoint's own line discounts on those lines. Our rows are already gone (deleted
    -- above), so this only removes Counterpoint's.
    DELETE d FROM PS_DOC_DISC d
    WHERE d.DOC_ID = @DocID
      AND d.APPLY_TO = 'L'
      AND d.LIN_SEQ_NO IN (SELECT LineSeqNo FROM @OverriddenLines);

    -- Counterpoint's header discounts, when the engine returned its own order-level discount.
    -- Not on a ticket with validated returns: Counterpoint prorates a header discount across
    -- every line, return lines included, so swapping it would change the refund.
    IF @HasReturnLines = 0
       AND EXISTS (SELECT 1 FROM #TempDiscountTable
               WHERE IsOrderDiscount = 1
                 AND CounterpointDiscountCode = @bLoyalOrderDiscountCode)
        DELETE d FROM PS_DOC_DISC d
        WHERE d.DOC_ID = @DocID AND d.APPLY_TO = 'H';

    -- A promotional/special price is a reduced PRC, not a discount row, so deleting discounts
    -- does not undo it. Roll the line back to REG_PRC before the engine's discount is applied,
    -- otherwise that discount would come off the already-reduced price. HAS_PRC_OVRD stops
    -- Counterpoint re-applying the price group on the next re-price; USR_ENTD_PRC = 'N' is set
    -- in the same SET clause to satisfy CK_PS_DOC_LIN_ONLY_ONE_USR_ENTD_PRC_FLG on CP 8.6+.
    -- Claim every overridden line, whether or not its price needs restoring. This is the whole
    -- point: Counterpoint RE-PRICES the line AFTER the commit event and re-applies the
    -- promotional price group, which silently turns a correct line into a negative one.
    -- Proved by instrumenting this proc (ticket 24-50039): at this point the line already read
    -- PRC=1.50 REG_PRC=1.50 with the 1.13 BLITDIS discount - net .37, correct - and the ticket
    -- only went to PRC=.75 / EXT_PRC=-.38 afterwards. HAS_PRC_OVRD = 'Y' is what tells
    -- Counterpoint to leave the price alone; a condition of REG_PRC > PRC never fired here
    -- because the line loop had already written the base price.
    -- USR_ENTD_PRC = 'N' sits in the same SET clause for
    -- CK_PS_DOC_LIN_ONLY_ONE_USR_ENTD_PRC_FLG (CP 8.6+), as the sale-price path above does.
    UPDATE l
    SET l.HAS_PRC_OVRD  = 'Y',
        l.USR_ENTD_PRC  = 'N',
        l.PRC_OVRD_REAS = @bLoyalReasonCode
    FROM PS_DOC_LIN l
    WHERE l.DOC_ID = @DocID
      AND l.LIN_SEQ_NO IN (SELECT LineSeqNo FROM @OverriddenLines);

    -- And if the line is still carrying a reduced price at this point (the engine returned the
    -- net-of-promotion price rather than the base), lift it back to REG_PRC so the engine's
    -- discount is not applied on top of an already-reduced price.
    UPDATE l
    SET l.PRC                = l.REG_PRC,
        l.CALC_PRC           = l.REG_PRC,
        l.EXT_PRC            = l.REG_PRC * l.QTY_SOLD,
        l.GROSS_EXT_PRC      = l.REG_PRC * l.QTY_SOLD,
        l.DISP_EXT_PRC       = l.REG_PRC * l.QTY_SOLD,
        l.GROSS_DISP_EXT_PRC = l.REG_PRC * l.QTY_SOLD,
        l.CALC_EXT_PRC       = l.REG_PRC * l.QTY_SOLD
    FROM PS_DOC_LIN l
    WHERE l.DOC_ID = @DocID
      AND l.LIN_SEQ_NO IN (SELECT LineSeqNo FROM @OverriddenLines)
      AND l.LIN_SEQ_NO NOT IN (SELECT Seq FROM @SalePriceLines)
      AND l.REG_PRC IS NOT NULL AND l.PRC IS NOT NULL
      AND l.REG_PRC > l.PRC;
    -- NOTE: deliberately NOT gated on PS_DOC_LIN_PRICE.PRC_GRP_TYP IN ('P','S'). Counterpoint
    -- populates the price-provenance rows AFTER the commit event, so inside BEFORE_COMMIT that
    -- table does not yet show the promotional group and the gate never matched (proved on
    -- tickets 24-50036 / 24-50037: PRC stayed .75, HAS_PRC_OVRD stayed 'N', and the promo row
    -- was present only once the commit had finished). REG_PRC > PRC on a line the engine
    -- overrode is a sufficient and self-contained signal: the engine calculated its discount
    -- against the base price the capture sent, so the line must carry the base price.

    DECLARE @SeqNoBase int = ISNULL(
        (SELECT MAX(DISC_SEQ_NO) FROM PS_DOC_DISC WHERE DOC_ID = @DocID), 0);

    INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, LIN_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
    SELECT @DocID, @SeqNoBase + d.SeqOffset,
           COALESCE(r.NewSeq, CAST(d.LineExternalId AS int)),
           d.CounterpointDiscountId, 'L', 'A', d.Discount, d.DiscountPercent, 0
    FROM #TempDiscountTable d
    LEFT JOIN @SeqRemap r ON r.OldSeq = CAST(d.LineExternalId AS int)
    WHERE d.IsOrderDiscount = 0
      AND d.CounterpointDiscountCode = @bLoyalLineDiscountCode
      AND d.LineExternalId <> ''
      AND d.LineExternalId NOT LIKE '%[^0-9]%'
      AND EXISTS (SELECT 1 FROM PS_DOC_LIN l
                  WHERE l.DOC_ID = @DocID
                    AND l.LIN_SEQ_NO = COALESCE(r.NewSeq, CAST(d.LineExternalId AS int)))
      AND COALESCE(r.NewSeq, CAST(d.LineExternalId AS int)) NOT IN (SELECT Seq FROM @ReturnLines);

    INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
    SELECT @DocID, @SeqNoBase + d.SeqOffset,
           d.CounterpointDiscountId, 'H', 'A', d.Discount, d.DiscountPercent, 0
    FROM #TempDiscountTable d
    WHERE d.IsOrderDiscount = 1
      AND d.CounterpointDiscountCode = @bLoyalOrderDiscountCode
      AND @HasReturnLines = 0;

    SELECT PaymentSequenceNumber, Amount, TenderCode, CardNumber
    INTO #TempPaymentTable
    FROM bLoyalCartGiftAndLoyalty
    WHERE CartUid = @CartUid AND IsDeleted = 0 AND IsNewGiftCard = 0;

    DELETE a FROM PS_DOC_PMT_APPLY a
    INNER JOIN PS_DOC_PMT p ON p.PMT_SEQ_NO = a.PMT_SEQ_NO
    WHERE a.DOC_ID = @DocID AND p.DOC_ID = @DocID
      AND (p.PAY_COD = @GiftCardTendercode OR p.PAY_COD = @LoyaltyTenderCode);

    DELETE FROM PS_DOC_PMT
    WHERE DOC_ID = @DocID
      AND (PAY_COD = @GiftCardTendercode OR PAY_COD = @LoyaltyTenderCode);

    INSERT INTO PS_DOC_PMT (
        DOC_ID, PMT_SEQ_NO, CARD_NO, PAY_COD_TYP, AMT, STR_ID, STA_ID,
        TKT_NO, PAY_COD, HOME_CURNCY_AMT, DESCR, CURNCY_COD,
        EXCH_LOSS, EDC_AUTH_FLG, PAY_DAT, PMT_LIN_TYP
    )
    SELECT
        @DocID, t.PaymentSequenceNumber, t.CardNumber,
        c.PAY_TYP, t.Amount, @StoreCode, @DeviceCode,
        @TKTNo, c.PAY_COD, t.Amount, c.DESCR, c.CURNCY_COD,
        0, 'O', CONVERT(date, GETDATE()),
        CASE WHEN t.Amount > 0 THEN 'T' ELSE 'C' END
    FROM #TempPaymentTable t
    JOIN SY_PAY_COD c ON c.PAY_COD = t.TenderCode;

    INSERT INTO PS_DOC_PMT_APPLY (DOC_ID, PMT_SEQ_NO, APPL_TYP, AMT, HOME_CURNCY_AMT, EXCH_LOSS)
    SELECT @DocID, t.PaymentSequenceNumber, 'S', t.Amount, t.Amount, 0
    FROM #TempPaymentTable t;

    IF (
           (@LoyaltyPointsStarting   > 0 OR @LoyaltyPointsTotal    > 0 OR @LoyaltyPointsUsed   != 0 OR @LoyaltyPointsAccrued   != 0)
        OR (@LoyaltyCurrencyStarting > 0 OR @LoyaltyCurrencyTotal  > 0 OR @LoyaltyCurrencyUsed != 0 OR @LoyaltyCurrencyAccrued != 0)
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

    UPDATE bLoyalCarts
    SET IsCalculatedCart = 0,
        IsReadyForCalc   = 0
    WHERE CartUid = @CartUid;

END
GO
";
        private string DropAndCreatebLoyalBeforeCommitStoredProcedure = @"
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
    -- Never hang or kill Counterpoint's commit (see Migration_1_1_9). XACT_ABORT OFF: an error
    -- must not doom Counterpoint's own transaction. LOCK_TIMEOUT: a lock wait fails after 5s
    -- (error 1222) instead of freezing the register. Both revert when this procedure returns.
    SET XACT_ABORT OFF;
    SET LOCK_TIMEOUT 5000;

    DECLARE @DeviceCode            varchar(45);
    DECLARE @StoreCode             varchar(45);
    DECLARE @CustNo                varchar(45);
    DECLARE @TktSalesRep           varchar(45);
    DECLARE @TktNo                 varchar(45);
    DECLARE @DocTyp                varchar(1);
    DECLARE @TktTyp                varchar(1);
    DECLARE @DepOnlyTkt            varchar(1);

    -- Counterpoint's own document, read in its own transaction: never waits.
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

    -- The customer on the ticket BEFORE this commit (the cart may switch it below; see item 15).
    DECLARE @TicketCustNo varchar(45) = @CustNo;

    DECLARE @IsbLoyalEnabled       bit;
    DECLARE @SnippetProductCode    varchar(225);
    DECLARE @CalcNoteProductCode   varchar(225);
    DECLARE @IsUseCustomerSalesRep bit;
    DECLARE @LineDiscCode          varchar(45);
    DECLARE @OrderDiscCode         varchar(45);
    DECLARE @ReasonCode            varchar(45);
    DECLARE @GiftCardTender        varchar(45);
    DECLARE @LoyaltyTender         varchar(45);

    -- Static settings: never worth a lock wait.
    SELECT @IsbLoyalEnabled       = IsbLoyalEnabled,
           @SnippetProductCode    = bLoyalSnippetProductCode,
           @IsUseCustomerSalesRep = IsUseCustomerSalesRep,
           @LineDiscCode          = bLoyalLineDiscountCode,
           @OrderDiscCode         = bLoyalOrderDiscountCode,
           @ReasonCode            = bLoyalCounterpointReasonCode,
           @GiftCardTender        = bLoyalCounterpointGiftCardTenderCode,
           @LoyaltyTender         = bLoyalCounterpointLoyaltyTenderCode
    FROM bLoyalConfiguration WITH (NOLOCK);

    IF (@IsbLoyalEnabled = 0) RETURN;

    -- The calculate note item is optional: read only if its column exists (dynamic, so a missing
    -- column can never fail this procedure inside Counterpoint's commit). Unset = nothing removed.
    IF COL_LENGTH('dbo.bLoyalConfiguration', 'bLoyalCalculateNoteProductCode') IS NOT NULL
        EXEC sp_executesql N'SELECT TOP 1 @c = bLoyalCalculateNoteProductCode FROM dbo.bLoyalConfiguration WITH (NOLOCK)',
                           N'@c varchar(225) OUTPUT', @c = @CalcNoteProductCode OUTPUT;

    DECLARE @CPCartUid        uniqueidentifier;
    DECLARE @CustomerSalesRep varchar(45);
    DECLARE @NameType         varchar(45);
    DECLARE @CartUid          uniqueidentifier;
    DECLARE @IsCalculatedCart bit;
    DECLARE @CartCustCode     varchar(45);
    DECLARE @CartCompany      varchar(225);
    DECLARE @OwnTx            bit = 0;

    -- A savepoint, not a nested BEGIN TRANSACTION: rolling back a nested transaction rolls back
    -- Counterpoint's OUTER transaction too.
    IF @@TRANCOUNT = 0
    BEGIN
        BEGIN TRANSACTION;
        SET @OwnTx = 1;
        -- Our own transaction: if Counterpoint ever cancels this call mid-wait, XACT_ABORT rolls it
        -- back instead of leaving it open on Counterpoint's connection, holding locks until restart.
        SET XACT_ABORT ON;
    END
    ELSE
        SAVE TRANSACTION bLoyalBeforeCommit;

    -- Everything that can wait on a lock is inside TRY, so a timeout always reaches the
    -- fail-open handling below.
    BEGIN TRY
        SELECT @CPCartUid = USER_BLOYAL_CARTUID FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID;

        IF (@CustNo IS NOT NULL AND @CustNo != '')
            SELECT @CustomerSalesRep = SLS_REP, @NameType = CUST_NAM_TYP
            FROM AR_CUST WHERE CUST_NO = @CustNo;

        -- A cart whose sale is already recorded is a leftover: AFTER_COMMIT recorded the sale but
        -- skipped the cart cleanup (its cart row lock timed out). Reusing it would carry that sale's
        -- customer and gift / loyalty rows into this ticket, so clear it before anything reads it.
        DECLARE @LeftoverCartUid uniqueidentifier;
        SELECT TOP 1 @LeftoverCartUid = c.CartUid
        FROM dbo.bLoyalCarts c WITH (NOLOCK)
        WHERE c.StoreCode = @StoreCode AND c.DeviceCode = @DeviceCode
          AND EXISTS (SELECT 1 FROM dbo.bLoyalTransactions t WITH (NOLOCK)
                      WHERE t.CartUid = CONVERT(varchar(36), c.CartUid));

        IF @LeftoverCartUid IS NOT NULL
        BEGIN
            DELETE dbo.bLoyalCarts              WHERE CartUid = @LeftoverCartUid;
            DELETE dbo.bLoyalCartLines          WHERE CartUid = @LeftoverCartUid;
            DELETE dbo.bLoyalCartLineDiscounts  WHERE CartUid = @LeftoverCartUid;
            DELETE dbo.bLoyalCartGiftAndLoyalty WHERE CartUid = @LeftoverCartUid;
        END

        EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID, @SnippetProductCode;
        -- The gated run page's note item (see Migration_1_1_9) goes the same way, before the ticket
        -- is copied to the cart, so it never reaches the cart or the ticket the cashier gets back.
        IF (@CalcNoteProductCode IS NOT NULL AND @CalcNoteProductCode <> ''
            AND @CalcNoteProductCode <> ISNULL(@SnippetProductCode, ''))
            EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID, @CalcNoteProductCode;

        EXEC dbo.bLoyalOrphanCartCheck
             @DocID, @DeviceCode, @StoreCode, @CPCartUid,
             @CartUid OUTPUT, @IsCalculatedCart OUTPUT,
             @CartCustCode OUTPUT, @CartCompany OUTPUT;

        IF @CartCustCode IS NOT NULL AND @CartCustCode != '' AND @IsCalculatedCart = 1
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

        EXEC dbo.bLoyalCalculateCart
             @DocID, @DeviceCode, @StoreCode, @CustNo, @TktSalesRep,
             @CPCartUid, @TktNo, @DocTyp, @NameType,
             @LineDiscCode, @OrderDiscCode, @ReasonCode, @GiftCardTender, @LoyaltyTender;

        -- Item 16: this commit applied a calculated cart that SWITCHED the ticket's customer. Once
        -- this commit ends Counterpoint re-prices the ticket for the new customer (contract /
        -- special / promo / mix-and-match price groups). The connector normally re-priced the cart
        -- for that customer before the engine's final calculation (bLoyalGetCounterpointPricesForCustomer),
        -- so the written prices already are Counterpoint's. Either way the customer must get
        -- Counterpoint's price: a line bLoyal's write-back locked only because its sale price differed
        -- from the OLD customer's price is released, so Counterpoint prices it for the new one (lines
        -- bLoyal discounts keep their lock - the discount was worked out on that price). Then, if
        -- bLoyal's order discount is more than the ticket will be worth at the new prices (the engine
        -- worked it out on the old ones), it is cut down to that, so the ticket never goes negative.
        -- Never touches a return, a cashier's price or another override.
        IF @IsCalculatedCart = 1
           AND ISNULL(@ReasonCode, '') <> ''
           AND ISNULL(@CartCustCode, '') <> ''
           AND ISNULL(@CartCustCode, '') <> ISNULL(@TicketCustNo, '')
        BEGIN
            DECLARE @NewPrices TABLE (RowNum int IDENTITY(1,1), Seq int, ItemNo varchar(30), Dim1 varchar(15),
                                      Dim2 varchar(15), Dim3 varchar(15), QtyUnit varchar(15),
                                      Qty decimal(15,4), Prc money, MixMatch varchar(10), MMContrib decimal(19,4),
                                      Releasable bit, NewPrc money);
            INSERT INTO @NewPrices (Seq, ItemNo, Dim1, Dim2, Dim3, QtyUnit, Qty, Prc, Releasable)
            SELECT l.LIN_SEQ_NO, l.ITEM_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR, l.QTY_UNIT, l.QTY_SOLD, l.PRC,
                   CASE WHEN ISNULL(l.USR_ENTD_PRC, 'N') <> 'Y'
                         AND (ISNULL(l.HAS_PRC_OVRD, 'N') <> 'Y' OR l.PRC_OVRD_REAS = @ReasonCode)
                         AND NOT EXISTS (SELECT 1 FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
                                         WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO = l.LIN_SEQ_NO
                                           AND c.DISC_COD = @LineDiscCode)
                        THEN 1 ELSE 0 END
            FROM PS_DOC_LIN l
            WHERE l.DOC_ID = @DocID AND l.QTY_SOLD > 0 AND ISNULL(l.IS_VAL_RET, 'N') <> 'Y'
            ORDER BY l.LIN_SEQ_NO;

            DECLARE @pi int, @pn int = (SELECT COUNT(*) FROM @NewPrices);
            DECLARE @pSeq int, @pItem varchar(30), @pD1 varchar(15), @pD2 varchar(15), @pD3 varchar(15),
                    @pUnit varchar(15), @pQty decimal(15,4), @pMM varchar(10), @pMMC decimal(19,4),
                    @pOther decimal(15,4), @pPrior decimal(15,4), @pOtherMM decimal(19,4), @pPriorMM decimal(19,4),
                    @pPrice money, @pReg money, @pSale bit, @pOk bit;

            -- This runs inside Counterpoint's commit, so it gets a TIME BUDGET: at most 2 seconds of
            -- pricing in total, and at most 0.5s per lock wait (price rules being saved in Counterpoint,
            -- a long back-office price update). A line that was not priced in time keeps the price
            -- written above and stays locked (below), so the discount cap still sees exactly what
            -- Counterpoint will charge. The hook's own 5s lock timeout is restored afterwards.
            DECLARE @pStart datetime2 = SYSDATETIME(), @pBudgetMs int = 2000, @pAllOk bit = 1;
            SET LOCK_TIMEOUT 500;

            -- Mix-and-match group contributions (the register prices a group across lines). If any
            -- one of them cannot be worked out, the group totals would be wrong for the other lines,
            -- so no line is priced (they all keep the written price).
            SET @pi = 1;
            WHILE @pi <= @pn AND @pAllOk = 1
            BEGIN
                IF DATEDIFF(millisecond, @pStart, SYSDATETIME()) >= @pBudgetMs
                BEGIN
                    SET @pAllOk = 0;
                    BREAK;
                END
                SELECT @pItem = ItemNo, @pD1 = Dim1, @pD2 = Dim2, @pD3 = Dim3, @pUnit = QtyUnit, @pQty = Qty
                FROM @NewPrices WHERE RowNum = @pi;
                BEGIN TRY
                    EXEC dbo.bLoyalGetMixMatchContribution @pItem, @pD1, @pD2, @pD3, @pUnit, @pQty, @StoreCode,
                         @pMM OUTPUT, @pMMC OUTPUT;
                END TRY
                BEGIN CATCH
                    -- A doomed transaction goes to the hook's own fail-open handling.
                    IF XACT_STATE() = -1 THROW;
                    SET @pAllOk = 0;
                    BREAK;
                END CATCH
                UPDATE @NewPrices SET MixMatch = @pMM, MMContrib = @pMMC WHERE RowNum = @pi;
                SET @pi = @pi + 1;
            END

            -- Counterpoint's price for the new customer, for every line bLoyal may release, while the
            -- budget lasts. bLoyalGetCounterpointPrice catches its own errors (a line it cannot price
            -- comes back unpriced).
            SET @pi = 1;
            WHILE @pi <= @pn AND @pAllOk = 1
                  AND DATEDIFF(millisecond, @pStart, SYSDATETIME()) < @pBudgetMs
            BEGIN
                SELECT @pSeq = Seq, @pItem = ItemNo, @pD1 = Dim1, @pD2 = Dim2, @pD3 = Dim3,
                       @pUnit = QtyUnit, @pQty = Qty, @pMM = MixMatch
                FROM @NewPrices WHERE RowNum = @pi AND Releasable = 1;
                IF @@ROWCOUNT = 1
                BEGIN
                    SELECT @pOther = ISNULL(SUM(Qty), 0) FROM @NewPrices WHERE ItemNo = @pItem AND RowNum <> @pi;
                    SELECT @pPrior = ISNULL(SUM(Qty), 0) FROM @NewPrices WHERE ItemNo = @pItem AND Seq < @pSeq;
                    SELECT @pOtherMM = ISNULL(SUM(MMContrib), 0) FROM @NewPrices
                    WHERE @pMM IS NOT NULL AND MixMatch = @pMM AND RowNum <> @pi;
                    SELECT @pPriorMM = ISNULL(SUM(MMContrib), 0) FROM @NewPrices
                    WHERE @pMM IS NOT NULL AND MixMatch = @pMM AND Seq < @pSeq;

                    EXEC dbo.bLoyalGetCounterpointPrice @pItem, @pD1, @pD2, @pD3, @pUnit, @pQty, @pOther, @pPrior,
                         @pOtherMM, @pPriorMM, @CartCustCode, @StoreCode,
                         @pPrice OUTPUT, @pReg OUTPUT, @pSale OUTPUT, @pOk OUTPUT;
                    IF @pOk = 1
                        UPDATE @NewPrices SET NewPrc = @pPrice WHERE RowNum = @pi;
                END
                SET @pi = @pi + 1;
            END

            -- Back to the hook's 5s lock timeout. Everything below touches only this ticket's own rows.
            SET LOCK_TIMEOUT 5000;

            -- Release bLoyal's own price locks on the lines Counterpoint priced, so Counterpoint prices
            -- them for the new customer (the cap below uses exactly those prices).
            UPDATE l
            SET l.HAS_PRC_OVRD = 'N', l.PRC_OVRD_REAS = NULL
            FROM PS_DOC_LIN l
            JOIN @NewPrices p ON p.Seq = l.LIN_SEQ_NO
            WHERE l.DOC_ID = @DocID AND p.Releasable = 1 AND p.NewPrc IS NOT NULL
              AND l.HAS_PRC_OVRD = 'Y' AND l.PRC_OVRD_REAS = @ReasonCode;

            -- A line that could not be priced (out of time, a lock, an error) keeps the price written
            -- above: lock it with bLoyal's reason code, so Counterpoint cannot re-price it to a price the
            -- cap never saw. The next bLoyal press releases it and prices it again.
            UPDATE l
            SET l.HAS_PRC_OVRD = 'Y', l.PRC_OVRD_REAS = @ReasonCode, l.USR_ENTD_PRC = 'N'
            FROM PS_DOC_LIN l
            JOIN @NewPrices p ON p.Seq = l.LIN_SEQ_NO
            WHERE l.DOC_ID = @DocID AND p.Releasable = 1 AND p.NewPrc IS NULL;

            -- What the ticket will be worth at the new prices (a line Counterpoint could not be asked
            -- about keeps its written price), less its line discounts; and what the header discounts
            -- take off it.
            DECLARE @NetAtNewPrices money =
                (SELECT ISNULL(SUM(ISNULL(CASE WHEN Releasable = 1 THEN NewPrc END, Prc) * Qty), 0) FROM @NewPrices)
              - (SELECT ISNULL(SUM(d.DISC_AMT), 0) FROM PS_DOC_DISC d
                 WHERE d.DOC_ID = @DocID AND d.APPLY_TO = 'L'
                   AND d.LIN_SEQ_NO IN (SELECT Seq FROM @NewPrices));
            DECLARE @HeaderDisc money =
                (SELECT ISNULL(SUM(DISC_AMT), 0) FROM PS_DOC_DISC WHERE DOC_ID = @DocID AND APPLY_TO = 'H' AND LIN_SEQ_NO IS NULL);
            DECLARE @bLoyalHeaderDisc money =
                (SELECT ISNULL(SUM(d.DISC_AMT), 0) FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
                 WHERE d.DOC_ID = @DocID AND d.APPLY_TO = 'H' AND d.LIN_SEQ_NO IS NULL AND c.DISC_COD = @OrderDiscCode);

            IF @NetAtNewPrices < 0 SET @NetAtNewPrices = 0;
            IF @bLoyalHeaderDisc > 0 AND @HeaderDisc > @NetAtNewPrices
            BEGIN
                -- Take the excess off bLoyal's own order discount only, proportionally across its rows.
                DECLARE @Excess money = @HeaderDisc - @NetAtNewPrices;
                IF @Excess > @bLoyalHeaderDisc SET @Excess = @bLoyalHeaderDisc;
                UPDATE d
                SET d.DISC_AMT = ROUND(d.DISC_AMT - @Excess * d.DISC_AMT / @bLoyalHeaderDisc, 2)
                FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
                WHERE d.DOC_ID = @DocID AND d.APPLY_TO = 'H' AND d.LIN_SEQ_NO IS NULL AND c.DISC_COD = @OrderDiscCode;
            END
        END

        IF @OwnTx = 1 COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        DECLARE @ErrNo int = ERROR_NUMBER();
        DECLARE @ErrMsg nvarchar(2048) = CONCAT('DocID=', @DocID, ' Sta=', @DeviceCode, ' Str=', @StoreCode,
                                                ' Tkt=', @TktNo, ' Err=', @ErrNo, ': ', ERROR_MESSAGE());

        IF @OwnTx = 1
        BEGIN
            -- Our own transaction (Counterpoint had none open): always roll it back and fail open.
            -- XACT_ABORT is ON here, so most errors leave it doomed - that changes nothing for us.
            IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
            SET XACT_ABORT OFF;
        END
        ELSE
        BEGIN
            -- Doomed: Counterpoint's own transaction can no longer be written or committed, so its
            -- commit fails as it always did.
            IF XACT_STATE() = -1 THROW;

            -- FAIL OPEN: undo only bLoyal's work and let Counterpoint's commit go ahead without it.
            -- An armed cart stays armed, so the next Hold and Recall / Pay applies it.
            IF XACT_STATE() = 1 ROLLBACK TRANSACTION bLoyalBeforeCommit;
        END

        -- Recording is best effort: after a lock wait, don't spend another 5s per statement on
        -- the same contention while Counterpoint's commit waits.
        SET LOCK_TIMEOUT 1000;

        BEGIN TRY
            INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
            VALUES ('BeforeCommitDoc', LEFT(@ErrMsg, 2048));
        END TRY
        BEGIN CATCH
            -- Recording the failure must never be what fails Counterpoint's commit.
        END CATCH
    END CATCH
END
GO
";
        private string DropAndCreatebLoyalAfterCommitStoredProcedure = @"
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
    -- Never hang or kill Counterpoint's commit (see Migration_1_1_9). Both revert on return.
    SET XACT_ABORT OFF;
    SET LOCK_TIMEOUT 5000;

    DECLARE @OwnTx               BIT = 0;
    DECLARE @CartLockTimedOut    BIT = 0;
    DECLARE @IsbLoyalEnabled     BIT;
    DECLARE @DocType             varchar(45);
    DECLARE @CartUid             varchar(45);
    DECLARE @CustNo              varchar(45);
    DECLARE @DeviceCode          varchar(45);
    DECLARE @StoreCode           varchar(45);
    DECLARE @TicketNo            varchar(45);
    DECLARE @TicketDate          DateTime2;
    DECLARE @SnippetProductCode  varchar(225);
    DECLARE @CalcNoteProductCode varchar(225);
    DECLARE @TicketType          varchar(45);
    DECLARE @IsDepositTicketType varchar(45);

    -- Counterpoint's own document, read in its own transaction: never waits.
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

    -- Static settings: never worth a lock wait.
    SELECT @IsbLoyalEnabled     = IsbLoyalEnabled,
           @SnippetProductCode  = bLoyalSnippetProductCode
    FROM bLoyalConfiguration WITH (NOLOCK);

    IF (@IsbLoyalEnabled = 0) RETURN;

    -- The calculate note item is optional: read only if its column exists (dynamic, so a missing
    -- column can never fail this procedure inside Counterpoint's commit). Unset = nothing removed.
    IF COL_LENGTH('dbo.bLoyalConfiguration', 'bLoyalCalculateNoteProductCode') IS NOT NULL
        EXEC sp_executesql N'SELECT TOP 1 @c = bLoyalCalculateNoteProductCode FROM dbo.bLoyalConfiguration WITH (NOLOCK)',
                           N'@c varchar(225) OUTPUT', @c = @CalcNoteProductCode OUTPUT;

    DECLARE @CartUidFromExt uniqueidentifier;
    SELECT @CartUidFromExt = USER_BLOYAL_CARTUID
    FROM PS_DOC_HDR_EXT
    WHERE DOC_ID_EXT = @DocID;

    DECLARE @_TargetCartUidAC uniqueidentifier;
    DECLARE @SavepointSet        BIT = 0;

    BEGIN TRY

        -- The cart lookup comes BEFORE bLoyal's own transaction / savepoint, so a lock timeout here
        -- cannot doom that transaction (XACT_ABORT is ON in it) - the sale is still recorded below.
        BEGIN TRY
            IF @CartUidFromExt IS NOT NULL
                SET @CartUid = (SELECT CartUid FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
                                WHERE CartUid = @CartUidFromExt);
            ELSE
            BEGIN
                SELECT TOP 1 @_TargetCartUidAC = CartUid
                FROM dbo.bLoyalCarts WITH (NOLOCK)
                WHERE StoreCode = @StoreCode AND DeviceCode = @DeviceCode
                ORDER BY CartUid;

                IF @_TargetCartUidAC IS NOT NULL
                    SET @CartUid = (SELECT CartUid FROM dbo.bLoyalCarts WITH (UPDLOCK, ROWLOCK)
                                    WHERE CartUid = @_TargetCartUidAC);
            END
        END TRY
        BEGIN CATCH
            IF ERROR_NUMBER() <> 1222 THROW;

            -- The cart row stayed locked for 5s. Record the sale anyway, against the cart the
            -- ticket is stamped with, and leave the cleanup for a later commit. Losing a sale's
            -- loyalty posting to avoid a 5s wait would be the wrong trade.
            SET @CartLockTimedOut = 1;
            SET @CartUid = COALESCE(@CartUidFromExt, @_TargetCartUidAC);
        END CATCH

        -- A savepoint, not a nested BEGIN TRANSACTION: rolling back a nested transaction rolls
        -- back Counterpoint's OUTER transaction too.
        IF @@TRANCOUNT = 0
        BEGIN
            BEGIN TRANSACTION;
            SET @OwnTx = 1;
            -- Our own transaction: if Counterpoint ever cancels this call mid-wait, XACT_ABORT rolls
            -- it back instead of leaving it open on Counterpoint's connection, holding locks.
            SET XACT_ABORT ON;
        END
        ELSE
        BEGIN
            SAVE TRANSACTION bLoyalAfterCommit;
            SET @SavepointSet = 1;
        END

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
            -- The 0 quantity product and the calculate note product: every line of each (none is fine).
            EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID, @SnippetProductCode;
            IF (@CalcNoteProductCode IS NOT NULL AND @CalcNoteProductCode <> ''
                AND @CalcNoteProductCode <> ISNULL(@SnippetProductCode, ''))
                EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID, @CalcNoteProductCode;
        END

        IF (@DocType = 'V' OR @DocType = 'T' OR @DocType = 'H'
            OR @DocType = 'Q' OR @DocType = 'O' OR @DocType = 'L')
           AND @CartLockTimedOut = 0
        BEGIN
            DELETE dbo.bLoyalCarts              WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartLines          WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartLineDiscounts  WHERE CartUid = @CartUid;
            DELETE dbo.bLoyalCartGiftAndLoyalty WHERE CartUid = @CartUid;
        END

        IF @OwnTx = 1
        BEGIN
            COMMIT TRANSACTION;
            SET XACT_ABORT OFF;
        END

        IF @CartLockTimedOut = 1
        BEGIN
            SET LOCK_TIMEOUT 1000;

            BEGIN TRY
                INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
                VALUES ('AfterCommitDoc', LEFT(CONCAT('Cart row lock timed out; ',
                        CASE WHEN @DocType = 'T' THEN 'transaction recorded, ' ELSE '' END,
                        'cart cleanup skipped. DocID=', @DocID, ' Sta=', @DeviceCode, ' Str=', @StoreCode,
                        ' Typ=', @DocType, ' Tkt=', @TicketNo, ' Cart=', @CartUid), 2048));
            END TRY
            BEGIN CATCH
            END CATCH
        END

    END TRY
    BEGIN CATCH
        DECLARE @ErrNo int = ERROR_NUMBER();
        DECLARE @ErrMsg nvarchar(2048) = CONCAT('DocID=', @DocID, ' Sta=', @DeviceCode, ' Str=', @StoreCode,
                                                ' Typ=', @DocType, ' Tkt=', @TicketNo,
                                                ' Err=', @ErrNo, ': ', ERROR_MESSAGE());

        IF @OwnTx = 1
        BEGIN
            -- Our own transaction (Counterpoint had none open): always roll it back and carry on.
            IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
            SET XACT_ABORT OFF;
        END
        ELSE
        BEGIN
            -- Doomed: Counterpoint's own transaction can no longer be written or committed, so its
            -- commit fails as it always did.
            IF XACT_STATE() = -1 THROW;

            -- Undo only bLoyal's work; Counterpoint's commit goes ahead.
            IF XACT_STATE() = 1 AND @SavepointSet = 1 ROLLBACK TRANSACTION bLoyalAfterCommit;
        END

        SET LOCK_TIMEOUT 1000;

        BEGIN TRY
            INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
            VALUES ('AfterCommitDoc', LEFT(@ErrMsg, 2048));
        END TRY
        BEGIN CATCH
            -- Recording the failure must never be what fails Counterpoint's commit.
        END CATCH
    END CATCH

END
GO
";
        private string DropAndCreatebLoyalAfterUnCommitStoredProcedure = @"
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
    -- Never hang or kill Counterpoint's commit (see Migration_1_1_9). Both revert on return.
    SET XACT_ABORT OFF;
    SET LOCK_TIMEOUT 5000;

    -- Static settings: never worth a lock wait.
    DECLARE @IsbLoyalEnabled BIT;
    SET @IsbLoyalEnabled = (SELECT TOP 1 IsbLoyalEnabled FROM bLoyalConfiguration WITH (NOLOCK));
    IF (@IsbLoyalEnabled = 0)
        RETURN;

    DECLARE @DocType    varchar(45);
    DECLARE @CartUid    varchar(45);
    DECLARE @DeviceCode varchar(45);
    DECLARE @StoreCode  varchar(45);
    DECLARE @CustNo     varchar(45);
    DECLARE @TicketNo   varchar(45);
    DECLARE @TicketDate DateTime2;

    -- Counterpoint's own document, read in its own transaction: never waits.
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
        DECLARE @ErrMsg nvarchar(2048) = CONCAT('DocID=', @DocID, ' Sta=', @DeviceCode, ' Str=', @StoreCode,
                                                ' Tkt=', @TicketNo, ' Err=', ERROR_NUMBER(), ': ', ERROR_MESSAGE());

        -- Doomed: nothing can be written, so Counterpoint's commit fails as it always did.
        IF XACT_STATE() = -1 THROW;

        SET LOCK_TIMEOUT 1000;
        BEGIN TRY
            INSERT INTO bLoyalExceptions (StoredProcedureName, ExceptionMessage)
            VALUES ('AfterUncommitDoc', @ErrMsg);
        END TRY
        BEGIN CATCH
        END CATCH
    END CATCH
END
GO
";
        #endregion
    }
}
