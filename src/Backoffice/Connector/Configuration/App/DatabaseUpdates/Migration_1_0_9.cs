/*
 * Builds the migration that brings the connector's database to version 1.0.9: it records that
 * version, removes enabled-station rows with blank codes, and replaces the
 * bLoyalSetCalculatedCartToCounterpoint stored procedure. The procedure copies a calculated bLoyal
 * cart into a Counterpoint document. It reads the cart's loyalty totals and the store's first
 * stock and price locations, then updates or inserts each cart line with its price rows. It
 * applies tax overrides, swaps in bLoyal discounts and gift card or loyalty payments, and upserts
 * loyalty totals in PS_DOC_HDR_EXT. Only after all of that does it clear the cart's calculation
 * flags. The overrides of the Migration members supply the version number and the script text.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Each run of the procedure replaces the document's bLoyal data instead of adding to it.
    /// Discount rows with the bLoyal line or order discount codes are deleted before the cart's
    /// current discounts are inserted. Payments with the gift card or loyalty tender codes, and
    /// their apply rows, are deleted before the cart's payments are inserted. Payment rows take
    /// type, description and currency from SY_PAY_COD, and PMT_LIN_TYP is 'T' for a positive amount
    /// and 'C' for zero or negative. When the cart is an order, every line of the document is made
    /// non-taxable, not only the lines the cart touched.
    /// </summary>
    public class Migration_1_0_9 :
Migration
    {
        /// <summary>
        /// First part of the version; it has to stay equal to the Major value that MigrationQuery
        /// inserts into bLoyalMigrations.
        /// </summary>
        public override int Major => 1;

        /// <summary>
        /// Second part of the version; it has to stay equal to the Minor value inserted by
        /// MigrationQuery.
        /// </summary>
        public override int Minor => 0;

        /// <summary>
        /// Third part of the version; it has to stay equal to the Revision value inserted by
        /// MigrationQuery.
        /// </summary>
        public override int Revision => 9;

        /// <summary>
        /// Joins the version insert and cleanup to the procedure script with no separator.
        /// MigrationQuery ends with a semicolon and the procedure text starts on a new line, so
        /// both join the first batch together with the IF EXISTS drop. The GO lines are batch
        /// separators read by client tools, not T-SQL statements, so the text only runs as intended
        /// where it is split on them. CREATE PROCEDURE has to open its own batch, which is why a GO
        /// comes right before it and another closes the procedure body.
        /// </summary>
        public override string Query => this.MigrationQuery + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure;

        /// <summary>
        /// The inserted row (1, 0, 9) repeats Major, Minor and Revision by hand. The DELETE matches
        /// only rows whose StoreCode and DeviceCode both equal the empty string. A row with NULL in
        /// either column is left alone, because a comparison with NULL is never true in SQL. As an
        /// inline-initialized instance field, it is set before Query can read it.
        /// </summary>
        private string MigrationQuery = @"Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 9); DELETE FROM bLoyalEnabledStations WHERE StoreCode = '' AND DeviceCode = '';";

        /// <summary>
        /// ExternalId is cast to int while lines are staged, so a non-numeric value raises a
        /// conversion error before any line is written. Each staged row is matched on DOC_ID,
        /// LIN_SEQ_NO and ITEM_NO. A match is updated in place; otherwise a row is inserted from
        /// IM_ITEM, and nothing is inserted if IM_ITEM lacks that item. Discount sequence numbers
        /// are offset by the highest remaining DISC_SEQ_NO: with existing rows up to 3 and cart
        /// numbers 1 and 2, the new rows get 4 and 5. If no cart row matches, the loyalty variables
        /// stay NULL and the PS_DOC_HDR_EXT block is skipped.
        /// </summary>
        private string DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure = @"
IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCalculatedCartToCounterpoint')
    DROP PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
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

    -- ── Cart header data ──────────────────────────────────────────────────────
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

    -- ── Stage cart lines (null filter + ExternalId pre-cast to int) ──────────
    -- Casting ExternalId->int once here keeps all subsequent WHERE clauses as
    -- int-to-int comparisons against PS_DOC_LIN.LIN_SEQ_NO, which lets SQL
    -- Server use index seeks rather than scans on that large CP table.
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
        Cost        money
    );

    INSERT INTO @TempLines (LineSeqNo, ProductCode, Price, SalePrice, IsTaxable, IsSalePrice,
                             Dim1, Dim2, Dim3, Quantity, Weight, Cost)
    SELECT CAST(ExternalId AS int), ProductCode, Price, SalePrice, IsTaxable, IsSalePrice,
           ProductDimension1, ProductDimension2, ProductDimension3, Quantity, Weight, Cost
    FROM bLoyalCartLines
    WHERE CartUid = @CartUid AND ProductCode IS NOT NULL AND ExternalId IS NOT NULL;

    -- ── Process each line (row-by-row: precise index seeks beat set-based joins
    --    for the 3-5 lines typical of a POS ticket) ────────────────────────────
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
    DECLARE @LinType        varchar(5);
    DECLARE @HasTaxOverride bit          = 0;

    WHILE @RowNum <= @TotalLines
    BEGIN
        SELECT @LineSeqNo   = LineSeqNo,   @ProductCode = ProductCode,
               @Price       = Price,       @SalePrice   = SalePrice,
               @IsTaxable   = IsTaxable,   @IsSalePrice = IsSalePrice,
               @Quantity    = Quantity,    @Weight      = Weight,
               @Cost        = Cost,
               @Dim1        = Dim1,        @Dim2        = Dim2,        @Dim3 = Dim3
        FROM @TempLines WHERE RowNum = @RowNum;

        IF EXISTS (SELECT 1 FROM PS_DOC_LIN
                   WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode)
        BEGIN
            -- ── Update existing line ──────────────────────────────────────────
            IF @IsSalePrice = 1
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC           = @SalePrice,
                    EXT_PRC       = @SalePrice * @Quantity,
                    CALC_PRC      = @SalePrice,
                    PRC_OVRD_REAS = @bLoyalReasonCode,
                    ORIG_QTY      = @Quantity,
                    QTY_SOLD      = @Quantity,
                    QTY_DECS      = CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int),
                    HAS_PRC_OVRD  = 'Y'
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;
            ELSE
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC      = @Price,
                    CALC_PRC = @Price,
                    ORIG_QTY = @Quantity,
                    QTY_SOLD = @Quantity,
                    QTY_DECS = CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int)
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;

            IF @DOC_TYP != 'R'
                UPDATE PS_DOC_LIN_PRICE
                SET UNIT_PRC = CASE WHEN @IsSalePrice = 1 THEN @SalePrice ELSE @Price END,
                    QTY_PRCD = @Quantity
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo;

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
            -- ── Insert new line (bLoyal-added, not yet in PS_DOC_LIN) ─────────
            IF @IsSalePrice = 1 SET @Price = @SalePrice;

            SET @LinType = ISNULL(NULLIF(
                (SELECT TOP 1 LIN_TYP FROM PS_DOC_LIN
                 WHERE DOC_ID = @DocID AND ITEM_NO = @ProductCode), ''), 'S');

            INSERT INTO PS_DOC_LIN (
                DOC_ID, TKT_NO, STR_ID, STA_ID, STK_LOC_ID, PRC_LOC_ID,
                QTY_UNIT, LIN_TYP, HAS_PRC_OVRD, Unit_RETL_VAL, EXT_PRC,
                GROSS_EXT_PRC, CALC_PRC, CALC_EXT_PRC, UNIT_COST, REG_PRC,
                LIN_GUID, Item_NO, DESCR, ITEM_VEND_NO, QTY_SOLD, UNIT_WEIGHT,
                PRC, PRESUMED_COST, LIN_SEQ_NO, CATEG_COD, SUBCAT_COD,
                DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_DECS
            )
            SELECT
                @DocID, @TKTNo, @StoreCode, @DeviceCode,
                @ItemStockLocationId, @ItemPriceLocationId,
                i.STK_UNIT, @LinType,
                CASE WHEN @Price != i.PRC_1 THEN 'Y' ELSE 'N' END,
                @Price, @Price, @Price, @Price, @Price,
                @Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR,
                i.ITEM_VEND_NO, @Quantity, @Weight, @Price, @Cost,
                @LineSeqNo, i.CATEG_COD, i.SUBCAT_COD,
                @Dim1, @Dim2, @Dim3,
                CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int)
            FROM IM_ITEM i WHERE i.ITEM_NO = @ProductCode;

            DELETE FROM PS_DOC_LIN_PRICE WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo;

            INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
            VALUES (@DocID, @LineSeqNo, 'Price-1', @Quantity, @Price, @Dim1, @Dim2, @Dim3);

            IF @Dim1 IS NOT NULL AND @Dim1 != ''
                IF NOT EXISTS (SELECT 1 FROM PS_DOC_LIN_CELL WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo)
                    INSERT INTO PS_DOC_LIN_CELL (DOC_ID, LIN_SEQ_NO, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR, QTY_SOLD, ORIG_QTY, QTY_TO_REL)
                    VALUES (@DocID, @LineSeqNo, @Dim1, @Dim2, @Dim3, @Quantity, @Quantity, @Quantity);
        END

        SET @RowNum = @RowNum + 1;
    END

    -- Update header tax override if any non-taxable line was processed
    IF @HasTaxOverride = 1
        UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;

    -- ── IsOrder: override tax on all lines and header ─────────────────────────
    IF (@IsOrder = 1)
    BEGIN
        UPDATE PS_DOC_LIN
        SET TAX_AMT_ALLOC      = '0',
            NORM_TAX_AMT_ALLOC = '0',
            IS_TXBL            = 'N',
            PRC_OVRD_REAS      = @bLoyalReasonCode
        WHERE DOC_ID = @DocID;

        UPDATE PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
    END

    -- ── Discounts (set-based with @SeqNoBase collision fix) ───────────────────
    SELECT CartUid, ProductCode, IsOrderDiscount, DiscountSequenceNumber,
           LineExternalId, CounterpointDiscountId, CounterpointDiscountCode,
           Discount, DiscountPercent
    INTO #TempDiscountTable
    FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND DiscountSequenceNumber IS NOT NULL
      AND (CounterpointDiscountCode = @bLoyalLineDiscountCode
        OR CounterpointDiscountCode = @bLoyalOrderDiscountCode);

    DELETE d FROM PS_DOC_DISC d
    JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
    WHERE d.DOC_ID = @DocID
      AND (c.DISC_COD = @bLoyalLineDiscountCode OR c.DISC_COD = @bLoyalOrderDiscountCode);

    -- Offset bLoyal sequence numbers above all existing CP discount entries,
    -- preventing DISC_SEQ_NO primary key collisions with non-bLoyal discounts.
    DECLARE @SeqNoBase int = ISNULL(
        (SELECT MAX(DISC_SEQ_NO) FROM PS_DOC_DISC WHERE DOC_ID = @DocID), 0);

    -- Line discounts
    INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, LIN_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
    SELECT @DocID, @SeqNoBase + d.DiscountSequenceNumber, d.LineExternalId,
           d.CounterpointDiscountId, 'L', 'A', d.Discount, d.DiscountPercent, 0
    FROM #TempDiscountTable d
    WHERE d.IsOrderDiscount = 0
      AND d.CounterpointDiscountCode = @bLoyalLineDiscountCode;

    -- Order discounts
    INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
    SELECT @DocID, @SeqNoBase + d.DiscountSequenceNumber,
           d.CounterpointDiscountId, 'H', 'A', d.Discount, d.DiscountPercent, 0
    FROM #TempDiscountTable d
    WHERE d.IsOrderDiscount = 1
      AND d.CounterpointDiscountCode = @bLoyalOrderDiscountCode;

    -- ── Gift card / loyalty payments (set-based) ──────────────────────────────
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

    -- ── Loyalty totals in PS_DOC_HDR_EXT ─────────────────────────────────────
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

    -- ── Mark cart flags only after all CP writes succeed ─────────────────────
    -- (previously IsCalculatedCart = 0 was written first, leaving the cart in a
    --  bad state if anything below failed; moving both updates here ensures they
    --  roll back together with the rest if the trigger's transaction is undone)
    UPDATE bLoyalCarts
    SET IsCalculatedCart = 0,
        IsReadyForCalc   = 0
    WHERE CartUid = @CartUid;

END
GO
";
    }
}
