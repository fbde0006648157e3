/*
 * Replaces the bLoyalSetCalculatedCartToCounterpoint stored procedure and records version 1.0.3 in
 * bLoyalMigrations. The procedure copies a calculated cart onto a Counterpoint ticket. It clears
 * IsCalculatedCart, then reads the ticket header, the store's lowest stock location and the
 * configured reason, discount and tender codes. It copies cart lines, discounts and gift or
 * loyalty payments into temporary tables and handles them one row per pass. Loyalty figures reach
 * PS_DOC_HDR_EXT only when a starting or total value is above zero or a used or accrued value is
 * non-zero. It finishes by clearing IsReadyForCalc.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// The procedure rebuilds discounts and payments rather than merging them. It deletes
    /// PS_DOC_DISC rows that carry the configured line or order discount codes, and PS_DOC_PMT rows
    /// that carry the gift card or loyalty tender codes. It then inserts the cart's rows in
    /// sequence order: line discounts as 'L' with their LIN_SEQ_NO, order discounts as 'H' with
    /// none. Apply rows are deleted before payments because that delete finds them by joining
    /// PS_DOC_PMT on PAY_COD. A payment of 25.00 gets PMT_LIN_TYP 'T'; zero or -10.00 gets 'C'.
    /// </summary>
    public class Migration_1_0_3 : Migration
    {
        /// <summary>
        /// Keep Major, Minor and Revision equal to the 1, 0, 3 that MigrationQuery writes into
        /// bLoyalMigrations, so the version this object reports matches the recorded row.
        /// </summary>
        public override int Major {  get {  return 1; } }
        public override int Minor { get { return 0; } }
        public override int Revision { get { return 3; } }
        /// <summary>
        /// Puts the version row insert ahead of the procedure script. The script's GO lines are
        /// batch separators for tools such as sqlcmd, not T-SQL statements. They are needed because
        /// CREATE PROCEDURE must begin its own batch, so the existence check and DROP, the two SET
        /// options and the CREATE each sit in separate batches. SQL Server stores ANSI_NULLS and
        /// QUOTED_IDENTIFIER with the procedure when it is created. Dropping first lets the script
        /// run against a database that already holds a procedure of that name.
        /// </summary>
        public override string Query { get { return MigrationQuery + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure; } }

        /// <summary>
        /// The procedure script begins with a newline and GO, so this insert forms a batch of its
        /// own ahead of the drop and create.
        /// </summary>
        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 3);";

        /// <summary>
        /// Each line pass takes the lowest remaining ExternalId, which also serves as LIN_SEQ_NO,
        /// and deletes that row at the end. A PS_DOC_LIN row with the same item and sequence is
        /// updated in place. For sale-price lines EXT_PRC is SalePrice × Quantity, e.g. 4.50 × 2 =
        /// 9.00, with a price override flagged. PS_DOC_LIN_PRICE is skipped when DOC_TYP is 'R'.
        /// Otherwise a line is inserted by joining IM_ITEM, so an unknown product inserts nothing.
        /// It is marked 'Y' when Price differs from PRC_1 and takes the line type of an existing
        /// line for the item, else 'S'.
        /// </summary>
        private string DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCalculatedCartToCounterpoint')
Begin
DROP PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalSetCalculatedCartToCounterpoint]
	@DocID		T_DOC_ID,
	@CartUid	UniqueIdentifier,
	@DeviceCode	varchar(45),
	@StoreCode	varchar(45)
AS
BEGIN
	SET NOCOUNT ON;

	UPDATE bLoyalCarts SET IsCalculatedCart = 0 WHERE CartUid = @CartUid;

	DECLARE @TKTNo					varchar(45);
	DECLARE @LineExternalId			int;
	DECLARE @ItemNo					varchar(45);
	DECLARE @NewLineSeqNo			int;
	DECLARE @IsTaxable				bit;
	DECLARE @IsSalePrice			bit;
	DECLARE @IsOrder				bit;
	DECLARE @bLoyalReasonCode		varchar(45);
	DECLARE @bLoyalLineDiscountCode	varchar(45);
	DECLARE @bLoyalOrderDiscountCode varchar(45);
	DECLARE @GiftCardTendercode		varchar(45);
	DECLARE @LoyaltyTenderCode		varchar(45);
	DECLARE @ItemPrice				money;
	DECLARE @PriceOverride			varchar(45);
	DECLARE @Dimension1				varchar(45);
	DECLARE @ItemStockLocationId	varchar(45);
	DECLARE @ItemPriceLocationId	varchar(45);
	DECLARE @LIN_TYP				varchar(1);
	DECLARE @DOC_TYP				varchar(1);

	SELECT
		@TKTNo   = TKT_NO,
		@DOC_TYP = DOC_TYP
	FROM PS_DOC_HDR
	WHERE DOC_ID = @DocID;

	SELECT TOP 1
		@ItemStockLocationId = STK_LOC_ID,
		@ItemPriceLocationId = PRC_LOC_ID
	FROM PS_STR_CFG_PS
	WHERE STR_ID = @StoreCode
	ORDER BY STK_LOC_ID;

	SELECT
		@bLoyalReasonCode        = bLoyalCounterpointReasonCode,
		@bLoyalLineDiscountCode  = bLoyalLineDiscountCode,
		@bLoyalOrderDiscountCode = bLoyalOrderDiscountCode,
		@GiftCardTendercode      = bLoyalCounterpointGiftCardTenderCode,
		@LoyaltyTenderCode       = bLoyalCounterpointLoyaltyTenderCode
	FROM bLoyalConfiguration;

	DECLARE @LoyaltyPointsTotal		 int;
	DECLARE @LoyaltyPointsUsed		 int;
	DECLARE @LoyaltyPointsAccrued	 int;
	DECLARE @LoyaltyPointsStarting	 int;
	DECLARE @LoyaltyCurrencyTotal	 money;
	DECLARE @LoyaltyCurrencyUsed	 money;
	DECLARE @LoyaltyCurrencyAccrued	 money;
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
	FROM bLoyalCarts
	WHERE CartUid = @CartUid;

	SELECT * INTO #TempLineTable FROM bLoyalCartLines WHERE CartUid = @CartUid;

	WHILE EXISTS (SELECT 1 FROM #TempLineTable)
	BEGIN
		SET @LIN_TYP = '';

		SELECT TOP 1
			@LineExternalId = ExternalId,
			@ItemPrice      = Price,
			@ItemNo         = ProductCode,
			@IsTaxable      = IsTaxable,
			@IsSalePrice    = IsSalePrice,
			@Dimension1     = ProductDimension1
		FROM #TempLineTable
		ORDER BY ExternalId;

		IF EXISTS (
			SELECT 1 FROM PS_DOC_LIN
			WHERE ITEM_NO    = @ItemNo
			  AND LIN_SEQ_NO = @LineExternalId
			  AND DOC_ID     = @DocID
		)
		BEGIN
			IF (@IsSalePrice = 1)
			BEGIN
				UPDATE PS_DOC_LIN
				SET
					PRC           = l.SalePrice,
					EXT_PRC       = l.SalePrice * l.Quantity,
					CALC_PRC      = l.SalePrice,
					PRC_OVRD_REAS = @bLoyalReasonCode,
					ORIG_QTY      = l.Quantity,
					QTY_SOLD      = l.Quantity,
					QTY_DECS      = (SELECT CAST(SQL_VARIANT_PROPERTY(l.Quantity, 'Scale') AS int)),
					HAS_PRC_OVRD  = 'Y'
				FROM #TempLineTable l
				WHERE l.ProductCode = @ItemNo
				  AND DOC_ID        = @DocID
				  AND ITEM_NO       = @ItemNo
				  AND LIN_SEQ_NO    = @LineExternalId
				  AND l.ExternalId  = @LineExternalId;

				IF (@DOC_TYP != 'R')
				BEGIN
					UPDATE PS_DOC_LIN_PRICE
					SET UNIT_PRC     = cl.SalePrice,
					    QTY_PRCD     = cl.Quantity
					FROM #TempLineTable cl
					WHERE LIN_SEQ_NO     = @LineExternalId
					  AND DOC_ID         = @DocID
					  AND cl.ProductCode = @ItemNo
					  AND cl.ExternalId  = @LineExternalId;
				END
			END
			ELSE
			BEGIN
				UPDATE PS_DOC_LIN
				SET
					PRC      = cl.Price,
					CALC_PRC = cl.Price,
					ORIG_QTY = cl.Quantity,
					QTY_SOLD = cl.Quantity,
					QTY_DECS = (SELECT CAST(SQL_VARIANT_PROPERTY(cl.Quantity, 'Scale') AS int))
				FROM #TempLineTable cl
				WHERE ITEM_NO        = @ItemNo
				  AND DOC_ID         = @DocID
				  AND cl.ProductCode = @ItemNo
				  AND LIN_SEQ_NO     = @LineExternalId
				  AND cl.ExternalId  = @LineExternalId;

				IF (@DOC_TYP != 'R')
				BEGIN
					UPDATE PS_DOC_LIN_PRICE
					SET UNIT_PRC     = cl.Price,
					    QTY_PRCD     = cl.Quantity
					FROM #TempLineTable cl
					WHERE LIN_SEQ_NO     = @LineExternalId
					  AND DOC_ID         = @DocID
					  AND cl.ProductCode = @ItemNo
					  AND cl.ExternalId  = @LineExternalId;
				END
			END

			IF (@IsTaxable = 0)
			BEGIN
				UPDATE PS_DOC_LIN
				SET TAX_AMT_ALLOC      = '0',
				    NORM_TAX_AMT_ALLOC = '0',
				    IS_TXBL            = 'N'
				WHERE DOC_ID     = @DocID
				  AND ITEM_NO    = @ItemNo
				  AND LIN_SEQ_NO = @LineExternalId;

				UPDATE PS_DOC_HDR
				SET TAX_OVRD_REAS = @bLoyalReasonCode
				WHERE DOC_ID = @DocID;
			END
		END
		ELSE
		BEGIN
			IF (@ItemPrice != (
					SELECT TOP 1 PRC_1
					FROM IM_Item i
					JOIN #TempLineTable t ON i.ITEM_NO = t.ProductCode
					WHERE t.ExternalId = @LineExternalId
					  AND t.CartUid    = @CartUid
				))
				SET @PriceOverride = 'Y';
			ELSE
				SET @PriceOverride = 'N';

			SET @LIN_TYP = (
				SELECT TOP 1 LIN_TYP FROM PS_DOC_LIN
				WHERE ITEM_NO = @ItemNo AND DOC_ID = @DocID
			);

			IF (@LIN_TYP = '' OR @LIN_TYP IS NULL)
				SET @LIN_TYP = 'S';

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
				i.STK_UNIT, @LIN_TYP, @PriceOverride,
				c.Price, c.Price, c.Price, c.Price, c.Price,
				c.Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR,
				i.ITEM_VEND_NO, c.Quantity, c.Weight, c.Price, c.Cost,
				@LineExternalId, i.CATEG_COD, i.SUBCAT_COD,
				c.ProductDimension1, c.ProductDimension2, c.ProductDimension3,
				(SELECT CAST(SQL_VARIANT_PROPERTY(c.Quantity, 'Scale') AS int))
			FROM #TempLineTable c
			JOIN IM_ITEM i ON c.ProductCode = i.Item_NO
			WHERE c.ProductCode = @ItemNo
			  AND c.ExternalId  = @LineExternalId
			  AND c.CartUid     = @CartUid
			  AND i.ITEM_NO     = c.ProductCode;

			IF NOT EXISTS (SELECT 1 FROM PS_DOC_LIN_PRICE WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineExternalId)
			BEGIN
				INSERT INTO PS_DOC_LIN_PRICE (
					DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD,
					UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR
				)
				SELECT
					@DocID, @LineExternalId, 'Price-1',
					l.Quantity, l.Price,
					l.ProductDimension1, l.ProductDimension2, l.ProductDimension3
				FROM #TempLineTable l
				WHERE l.CartUid     = @CartUid
				  AND l.ProductCode = @ItemNo
				  AND l.ExternalId  = @LineExternalId;
			END

			IF (@Dimension1 IS NOT NULL AND @Dimension1 != '')
			BEGIN
				IF NOT EXISTS (SELECT 1 FROM PS_DOC_LIN_CELL WHERE DOC_ID = @DocID AND LIN_SEQ_NO = @LineExternalId)
				BEGIN
					INSERT INTO PS_DOC_LIN_CELL (
						DOC_ID, LIN_SEQ_NO, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR,
						QTY_SOLD, ORIG_QTY, QTY_TO_REL
					)
					SELECT
						@DocID, @LineExternalId,
						l.ProductDimension1, l.ProductDimension2, l.ProductDimension3,
						l.Quantity, l.Quantity, l.Quantity
					FROM #TempLineTable l
					WHERE l.CartUid     = @CartUid
					  AND l.ProductCode = @ItemNo
					  AND l.ExternalId  = @LineExternalId;
				END
			END
		END

		DELETE FROM #TempLineTable
		WHERE ProductCode = @ItemNo
		  AND CartUid     = @CartUid
		  AND ExternalId  = @LineExternalId;
	END

	IF (@IsOrder = 1)
	BEGIN
		UPDATE PS_DOC_LIN
		SET TAX_AMT_ALLOC      = '0',
		    NORM_TAX_AMT_ALLOC = '0',
		    IS_TXBL             = 'N',
		    PRC_OVRD_REAS       = @bLoyalReasonCode
		WHERE DOC_ID = @DocID;

		UPDATE PS_DOC_HDR
		SET TAX_OVRD_REAS = @bLoyalReasonCode
		WHERE DOC_ID = @DocID;
	END

	DECLARE @ProductCode			varchar(225);
	DECLARE @IsOrderDiscount		bit;
	DECLARE @DiscountLineExternalId	int;
	DECLARE @DiscountSeqNo			int;

	SELECT * INTO #TempDiscountTable
	FROM bLoyalCartLineDiscounts
	WHERE CartUid = @CartUid
	  AND (CounterpointDiscountCode = @bLoyalLineDiscountCode
	    OR CounterpointDiscountCode = @bLoyalOrderDiscountCode);

	DELETE d
	FROM PS_DOC_DISC d
	JOIN PS_DISC_COD c ON c.DISC_ID = d.DISC_ID
	WHERE d.DOC_ID = @DocID
	  AND (c.DISC_COD = @bLoyalLineDiscountCode OR c.DISC_COD = @bLoyalOrderDiscountCode);

	WHILE EXISTS (SELECT 1 FROM #TempDiscountTable)
	BEGIN
		SELECT TOP 1
			@ProductCode            = ProductCode,
			@IsOrderDiscount        = IsOrderDiscount,
			@DiscountSeqNo          = DiscountSequenceNumber,
			@DiscountLineExternalId = LineExternalId
		FROM #TempDiscountTable
		ORDER BY DiscountSequenceNumber;

		IF (@IsOrderDiscount = 0)
		BEGIN
			INSERT INTO PS_DOC_DISC (
				DOC_ID, DISC_SEQ_NO, LIN_SEQ_NO, DISC_ID,
				APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED
			)
			SELECT
				@DocID, @DiscountSeqNo, @DiscountLineExternalId,
				d.CounterpointDiscountId,
				'L', 'A', d.Discount, d.DiscountPercent, 0
			FROM #TempDiscountTable d
			WHERE d.CartUid                  = @CartUid
			  AND d.DiscountSequenceNumber   = @DiscountSeqNo
			  AND d.CounterpointDiscountCode = @bLoyalLineDiscountCode
			  AND d.LineExternalId           = @DiscountLineExternalId;
		END
		ELSE
		BEGIN
			INSERT INTO PS_DOC_DISC (
				DOC_ID, DISC_SEQ_NO, DISC_ID,
				APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED
			)
			SELECT
				@DocID, @DiscountSeqNo,
				d.CounterpointDiscountId,
				'H', 'A', d.Discount, d.DiscountPercent, 0
			FROM #TempDiscountTable d
			WHERE d.CartUid                  = @CartUid
			  AND d.DiscountSequenceNumber   = @DiscountSeqNo
			  AND d.CounterpointDiscountCode = @bLoyalOrderDiscountCode;
		END

		DELETE FROM #TempDiscountTable
		WHERE DiscountSequenceNumber = @DiscountSeqNo
		  AND CartUid = @CartUid;
	END

	DECLARE @PaymentSequenceNumber	int;
	DECLARE @Amount					money;
	DECLARE @TenderCode				varchar(45);
	DECLARE @CardNumber				varchar(45);
	DECLARE @PaymentType			varchar(1);

	SELECT * INTO #TempPaymentTable
	FROM bLoyalCartGiftAndLoyalty
	WHERE CartUid       = @CartUid
	  AND IsDeleted     = 0
	  AND IsNewGiftCard  = 0;

	DELETE a
	FROM PS_DOC_PMT_APPLY a
	INNER JOIN PS_DOC_PMT p ON p.PMT_SEQ_NO = a.PMT_SEQ_NO
	WHERE a.DOC_ID = @DocID
	  AND p.DOC_ID = @DocID
	  AND (p.PAY_COD = @GiftCardTendercode OR p.PAY_COD = @LoyaltyTenderCode);

	DELETE FROM PS_DOC_PMT
	WHERE DOC_ID = @DocID
	  AND (PAY_COD = @GiftCardTendercode OR PAY_COD = @LoyaltyTenderCode);

	WHILE EXISTS (SELECT 1 FROM #TempPaymentTable)
	BEGIN
		SELECT TOP 1
			@PaymentSequenceNumber = PaymentSequenceNumber,
			@Amount                = Amount,
			@TenderCode            = TenderCode,
			@CardNumber            = CardNumber
		FROM #TempPaymentTable
		ORDER BY PaymentSequenceNumber;

		SET @PaymentType = CASE WHEN @Amount > 0 THEN 'T' ELSE 'C' END;

		INSERT INTO PS_DOC_PMT (
			DOC_ID, PMT_SEQ_NO, CARD_NO, PAY_COD_TYP, AMT, STR_ID,
			STA_ID, TKT_NO, PAY_COD, HOME_CURNCY_AMT, DESCR,
			CURNCY_COD, EXCH_LOSS, EDC_AUTH_FLG, PAY_DAT, PMT_LIN_TYP
		)
		SELECT
			@DocID, @PaymentSequenceNumber, @CardNumber,
			PAY_TYP, @Amount, @StoreCode, @DeviceCode, @TKTNo,
			PAY_COD, @Amount, DESCR, CURNCY_COD, 0, 'O',
			CONVERT(date, GETDATE()), @PaymentType
		FROM SY_PAY_COD
		WHERE PAY_COD = @TenderCode;

		INSERT INTO PS_DOC_PMT_APPLY (
			DOC_ID, PMT_SEQ_NO, APPL_TYP, AMT, HOME_CURNCY_AMT, EXCH_LOSS
		)
		VALUES (@DocID, @PaymentSequenceNumber, 'S', @Amount, @Amount, 0);

		DELETE FROM #TempPaymentTable
		WHERE PaymentSequenceNumber = @PaymentSequenceNumber;
	END

	IF (
		(@LoyaltyPointsStarting  > 0 OR @LoyaltyPointsTotal   > 0
		 OR @LoyaltyPointsUsed  != 0 OR @LoyaltyPointsAccrued != 0)
		OR
		(@LoyaltyCurrencyStarting > 0 OR @LoyaltyCurrencyTotal   > 0
		 OR @LoyaltyCurrencyUsed != 0 OR @LoyaltyCurrencyAccrued != 0)
	)
	BEGIN
		IF EXISTS (SELECT 1 FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID)
		BEGIN
			UPDATE PS_DOC_HDR_EXT
			SET
				USER_BLOYAL_LOY_PTS_STARTING = @LoyaltyPointsStarting,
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
    }
}
