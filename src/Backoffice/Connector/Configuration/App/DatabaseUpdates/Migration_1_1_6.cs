/*
 * Records schema version 1.1.6 and replaces the stored procedure that writes a calculated cart
 * onto an open sales document, all through one SQL script returned by Query. The script first
 * inserts the version numbers into the migrations table, then drops any existing procedure of that
 * name and creates it again. CREATE PROCEDURE has to start its own batch, which is why GO lines
 * separate the steps. When called, the procedure returns at once if the cart row is absent.
 * Otherwise it merges cart lines into PS_DOC_LIN, rebuilds the connector's discount rows, replaces
 * gift card and loyalty tender payments, stores loyalty balances on PS_DOC_HDR_EXT and finally
 * sets the cart's calculation flags back to 0.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Pairs a version triple with the script that brings the database to that version. Nothing
    /// here executes SQL; the overridden Migration members are only read. Query reads the private
    /// script field, which is set when the object is constructed and never reassigned, so every
    /// access returns the same text.
    /// </summary>
    public class Migration_1_1_6 : Migration
    {
        /// <summary>
        /// Major, Minor and Revision together give 1.1.6. Query interpolates them into the
        /// migrations row, so changing one of them changes only the version that gets recorded, not
        /// the procedure body.
        /// </summary>
        public override int Major => 1;
        public override int Minor => 1;
        public override int Revision => 6;

        /// <summary>
        /// Rebuilt on every read by concatenating the INSERT with the procedure script. For this
        /// class it yields "Values (1, 1, 6);" followed directly by the script's leading newline
        /// and GO. The version insert therefore sits in the first batch, ahead of the drop and
        /// create. The interpolated values are ints, so they need no quoting.
        /// </summary>
        public override string Query => $"Insert bLoyalMigrations (Major, Minor, Revision) Values (" +
            $"{this.Major}, {this.Minor}, {this.Revision});" + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure;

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
    SELECT CAST(ExternalId AS int), ProductCode, Price, SalePrice, IsTaxable, IsSalePrice,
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
    DECLARE @HasTaxOverride bit          = 0;
    DECLARE @TargetSeq      int;
    DECLARE @Mode           char(1);
    DECLARE @SeqRemap TABLE (OldSeq int PRIMARY KEY, NewSeq int);
    DECLARE @Claimed  TABLE (Seq int PRIMARY KEY);

    WHILE @RowNum <= @TotalLines
    BEGIN
        SELECT @LineSeqNo   = LineSeqNo,   @ProductCode = ProductCode,
               @Price       = Price,       @SalePrice   = SalePrice,
               @IsTaxable   = IsTaxable,   @IsSalePrice = IsSalePrice,
               @Quantity    = Quantity,    @Weight      = Weight,
               @Cost        = Cost,        @QtyUnit     = QtyUnit,
               @Dim1        = Dim1,        @Dim2        = Dim2,        @Dim3 = Dim3
        FROM @TempLines WHERE RowNum = @RowNum;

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
                UPDATE PS_DOC_LIN WITH (UPDLOCK, ROWLOCK)
                SET PRC                = @SalePrice,
                    EXT_PRC            = @SalePrice * @Quantity,
                    GROSS_EXT_PRC      = @SalePrice * @Quantity,
                    DISP_EXT_PRC       = @SalePrice * @Quantity,
                    GROSS_DISP_EXT_PRC = @SalePrice * @Quantity,
                    CALC_PRC           = @SalePrice,
                    CALC_EXT_PRC       = @SalePrice * @Quantity,
                    PRC_OVRD_REAS      = @bLoyalReasonCode,
                    ORIG_QTY           = @Quantity,
                    QTY_SOLD           = @Quantity,
                    QTY_TO_REL         = @Quantity,
                    QTY_DECS           = CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int),
                    HAS_PRC_OVRD       = 'Y',
                    USR_ENTD_PRC       = 'N'
                WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo AND ITEM_NO = @ProductCode;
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
            IF @IsSalePrice = 1 SET @Price = @SalePrice;

            SET @LinType = ISNULL(NULLIF(
                (SELECT TOP 1 LIN_TYP FROM PS_DOC_LIN
                 WHERE DOC_ID = @DocID AND ITEM_NO = @ProductCode), ''), 'S');

            INSERT INTO PS_DOC_LIN (
                DOC_ID, TKT_NO, STR_ID, STA_ID, STK_LOC_ID, PRC_LOC_ID,
                QTY_UNIT, LIN_TYP, HAS_PRC_OVRD, Unit_RETL_VAL,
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
                CASE WHEN @Price != COALESCE(i.PRC_1, 0) THEN 'Y' ELSE 'N' END,
                @Price,
                @Price * @Quantity, @Price * @Quantity, @Price * @Quantity, @Price * @Quantity,
                @Price, @Price * @Quantity, @Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR,
                i.ITEM_VEND_NO, @Quantity, @Quantity, @Quantity, @Weight, @Price, @Cost,
                @LineSeqNo, i.CATEG_COD, i.SUBCAT_COD,
                @Dim1, @Dim2, @Dim3,
                CAST(SQL_VARIANT_PROPERTY(@Quantity, 'Scale') AS int), 'N'
            FROM IM_ITEM i WHERE i.ITEM_NO = @ProductCode;

            IF @@ROWCOUNT > 0
            BEGIN
                DELETE FROM PS_DOC_LIN_PRICE WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineSeqNo;

                INSERT INTO PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR)
                VALUES (@DocID, @LineSeqNo, 'Price-1', @Quantity, @Price, @Dim1, @Dim2, @Dim3);

                IF @Dim1 IS NOT NULL AND @Dim1 != ''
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
            PRC_OVRD_REAS      = @bLoyalReasonCode
        WHERE DOC_ID = @DocID;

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

    DELETE d FROM PS_DOC_DISC d
    JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
    WHERE d.DOC_ID = @DocID
      AND (c.DISC_COD = @bLoyalLineDiscountCode OR c.DISC_COD = @bLoyalOrderDiscountCode);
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

    -- Counterpoint's own line discounts on those lines. Our rows are already gone (deleted
    -- above), so this only removes Counterpoint's.
    DELETE d FROM PS_DOC_DISC d
    WHERE d.DOC_ID = @DocID
      AND d.APPLY_TO = 'L'
      AND d.LIN_SEQ_NO IN (SELECT LineSeqNo FROM @OverriddenLines);

    -- Counterpoint's header discounts, when the engine returned its own order-level discount.
    IF EXISTS (SELECT 1 FROM #TempDiscountTable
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
                    AND l.LIN_SEQ_NO = COALESCE(r.NewSeq, CAST(d.LineExternalId AS int)));

    INSERT INTO PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED)
    SELECT @DocID, @SeqNoBase + d.SeqOffset,
           d.CounterpointDiscountId, 'H', 'A', d.Discount, d.DiscountPercent, 0
    FROM #TempDiscountTable d
    WHERE d.IsOrderDiscount = 1
      AND d.CounterpointDiscountCode = @bLoyalOrderDiscountCode;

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
    }
}
