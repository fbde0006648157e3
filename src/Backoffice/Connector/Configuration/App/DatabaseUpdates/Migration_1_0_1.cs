/*
 * Schema migration that brings the integration's SQL Server objects to version 1.0.1 by exposing
 * one concatenated script through Query. The script records the version row, rebuilds the two cart
 * staging tables, creates the transaction and voided-transaction tables if they are missing, and
 * adds three configuration columns. It then drops and recreates four stored procedures and
 * refreshes five views. Two of the procedures move a ticket between the point-of-sale document
 * tables and the cart tables in opposite directions, toggling bLoyalCarts.IsReadyForCalc as they
 * go; the other two run after a document is committed or uncommitted and record or clear cart
 * data. The text contains GO separators, which are not T-SQL, so whatever executes Query has to
 * split it into batches there.
 */
using System.ComponentModel.Design;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Supplies the version numbers and script text to the Migration base type; apart from the
    /// three version overrides, all it holds is SQL text in private string fields.
    /// </summary>
    public class Migration_1_0_1 : Migration
    {
        /// <summary>
        /// Comes first in Query, so the version row is written in the same batch as the table
        /// rebuilds that follow it, up to the first GO. Unlike the DDL strings, it carries no
        /// existence guard.
        /// </summary>
        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 1);";

        /// <summary>
        /// Created only when absent, so void records already stored survive a rerun. Submitted and
        /// FailureCount default to 0, and the uncommit procedure never sets them.
        /// CounterpointTicketDate falls back to the current time only when an insert omits it.
        /// </summary>
        private string CreatebLoyalVoidedTransactionsTable = @"IF NOT EXISTS(SELECT* FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalVoidedTransactions' AND TABLE_SCHEMA = 'dbo')
begin
Create Table bLoyalVoidedTransactions(
CounterpointTicketNumber varchar(225),
CounterpointDocId varchar(225),
CounterpointTicketDate DateTime2 not null default GETDATE(),
CustomerCode varchar(225),
StoreCode varchar(225),
DeviceCode varchar(225),
CartUid varchar(225),
Submitted bit not null default 0,
FailureCount int not null default 0
);
end

";

        /// <summary>
        /// After-uncommit hook with the same enabled check as the commit procedure: it stops when
        /// IsbLoyalEnabled is 0, while a NULL or missing setting lets it continue. It records a
        /// void only when DocAction is 'V' and the document already has a bLoyalTransactions row.
        /// In that case it copies the header's ticket number, date, customer, station and store,
        /// plus that row's CartUid, into bLoyalVoidedTransactions. If several transaction rows
        /// share the DocID, the scalar subquery raises an error, and the CATCH block logs it to
        /// bLoyalExceptions like any other failure, with the message cut to 225 characters.
        /// </summary>
        private string DropAndCreatebLoyalAfterUnCommitStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_AFTER_PS_TE_UNCOMMIT_DOC')
Begin
DROP PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_UNCOMMIT_DOC]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO




CREATE PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_UNCOMMIT_DOC]
@DocID T_DOC_ID,
@DocAction  T_FLG
AS
BEGIN
SET NOCOUNT ON;

	DECLARE @IsbLoyalEnabled BIT;
	SET @IsbLoyalEnabled = (SELECT TOP 1 IsbLoyalEnabled FROM bLoyalConfiguration);
	IF(@IsbLoyalEnabled = 0)
	    RETURN;

	Declare @DocType varchar(45);
	Declare @CartUid varchar(45);
	Declare @CustNo varchar(45);
	Declare @DeviceCode varchar(45);
	Declare @StoreCode varChar(45);
	Declare @TicketNo varchar(45);
	Declare @TicketDate DateTime2;

	set ansi_warnings on;

	SELECT @DeviceCode = STA_ID, @StoreCode = STR_ID, @CustNo = CUST_NO,
	       @DocType = DOC_TYP, @TicketNo = TKT_NO, @TicketDate = LST_MAINT_DT
	FROM PS_DOC_HDR WHERE DOC_ID = @DocID;

	Begin Try

	if Exists (select 1 from bLoyalTransactions where CounterpointDocId = @DocID)
	begin
		if (@DocAction = 'V')
		begin
			set @CartUid = (select CartUid from bLoyalTransactions where CounterpointDocId = @DocID);
			Insert Into bLoyalVoidedTransactions (CounterpointTicketNumber, CounterpointDocId, CartUid, CounterpointTicketDate, CustomerCode, DeviceCode, StoreCode) values (@TicketNo, @DocId, @CartUid, @TicketDate, @CustNo, @DeviceCode, @StoreCode);
		end
	end

	End Try
	Begin Catch
			 Insert into bLoyalExceptions (StoredProcedureName, ExceptionMessage) values ('AfterUncommitDoc', LEFT(ERROR_MESSAGE(), 225));
	End Catch
End
GO

";

        /// <summary>
        /// Dropped and recreated on every run, so any rows held for open carts are lost when the
        /// migration applies. The ticket-to-cart procedure sets IsDeleted on rows whose payment has
        /// left the document. Only rows with IsDeleted = 0 and IsNewGiftCard = 0 are written back
        /// as document payments, in PaymentSequenceNumber order.
        /// </summary>
        private string CreatebLoyalCartPaymentsTable = @"
IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalCartGiftAndLoyalty' AND TABLE_SCHEMA = 'dbo')
begin
	Drop Table bLoyalCartGiftAndLoyalty;
end

Create Table bLoyalCartGiftAndLoyalty (
    CartUid uniqueidentifier,
    CounterpointLineSequenceNumber int,
	TenderCode varchar(225),
	TransactionCode varchar(225),
    CardNumber varchar(225),
    CustomerCode varchar(225),
	Amount money not null default 0,
	PaymentSequenceNumber int,
    IsNewGiftCard bit default 0,
    IsDeleted bit default 0);
";

        /// <summary>
        /// Created only when missing, so committed history is kept. The commit procedure fills it
        /// by copying the cart's gift and loyalty rows, adding the ticket number and supplying the
        /// ticket date for Created in place of the GETDATE() default.
        /// </summary>
        private string CreatebLoyalTransactionPaymentsTable = @"
IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalTransactionGiftAndLoyalty' AND TABLE_SCHEMA = 'dbo')
begin
Create Table bLoyalTransactionGiftAndLoyalty (
    CartUid uniqueidentifier,
    CounterpointTicketNumber varchar(225),
    CounterpointLineSequenceNumber int,
    CustomerCode varchar(225),
    CardNumber varchar(225),
	TenderCode varchar(225),
	TransactionCode varchar(225),
	Amount money not null default 0,
    IsNewGiftCard bit default 0,
    IsSubmitted bit default 0,
	IsVoided bit default 0,
	PaymentSequenceNumber int,
	Created DATETIME NOT NULL DEFAULT(GETDATE()), 
    IsDeleted bit default 0);
end

";

        /// <summary>
        /// Rebuilt on every run, discarding staged lines. The ticket-to-cart procedure fills
        /// ExternalId with the document line's LIN_SEQ_NO, and the write-back reads it into an int
        /// to find the matching PS_DOC_LIN row. Quantity is decimal(15,4), so the
        /// SQL_VARIANT_PROPERTY Scale the write-back stores as QTY_DECS is always 4; for example,
        /// 2.0000 gives 4.
        /// </summary>
        private string CreatebLoyalCartLinesTable = @"
IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalCartLines' AND TABLE_SCHEMA = 'dbo')
begin
	Drop Table bLoyalCartLines;
end

CREATE TABLE bLoyalCartLines (
    CartUid uniqueidentifier,
	ProductName varchar(225),
	ProductCode varchar(225),
	ProductDimension1 varchar(225),
	ProductDimension2 varchar(225),
	ProductDimension3 varchar(225),
	Quantity decimal(15,4),
	Weight decimal(15,4),
	Price money not null default 0,
	SalePrice money not null default 0,
	Cost money not null default 0,	
	Tax money not null default 0,
	PriceSource varchar(225),
	IsSalePrice bit not null default 0,
	IsTaxable bit not null default 1,
	ExternalId varchar(225),
	RowVersion rowversion);";

        /// <summary>
        /// Guarded by an INFORMATION_SCHEMA check, so rerunning adds nothing. The write-back and
        /// ticket-to-cart procedures select this column and the loyalty one below, which is why
        /// Query places these ALTER batches before the CREATE PROCEDURE batches.
        /// </summary>
        private string ConfigurationGiftCardUpdate = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'bLoyalCounterpointGiftCardTenderCode')
BEGIN
  ALTER TABLE bLoyalConfiguration ADD bLoyalCounterpointGiftCardTenderCode varchar(255);
END
GO";

        /// <summary>
        /// Same guarded pattern; the value stored here is the tender code the procedures treat as a
        /// loyalty payment when deleting, rebuilding or flagging payments.
        /// </summary>
        private string ConfigurationLoyaltyUpdate = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'bLoyalCounterpointLoyaltyTenderCode')
BEGIN
  ALTER TABLE bLoyalConfiguration ADD bLoyalCounterpointLoyaltyTenderCode varchar(255);
END
GO
";

        /// <summary>
        /// Guarded the same way as the two columns above, so the ALTER runs only on a database that
        /// lacks the column.
        /// </summary>
        private string ConfigurationGiftCardCodesUpdate = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'CounterpointGiftCardCodes')
BEGIN
  ALTER TABLE bLoyalConfiguration ADD CounterpointGiftCardCodes varchar(255);
END
GO

";

        /// <summary>
        /// Writes a calculated cart back onto document DocID. Cart lines are drained from a temp
        /// copy, lowest ExternalId first. A line already on the document (same item, DocID, and
        /// LIN_SEQ_NO = ExternalId) has its price and quantity updated; a sale price also sets the
        /// override reason, HAS_PRC_OVRD 'Y' and EXT_PRC, for example 9.99 × 2 = 19.98. Otherwise a
        /// new line is inserted from IM_ITEM and flagged as overridden when the cart price differs
        /// from PRC_1. The configured discounts and gift or loyalty payments are deleted, then
        /// reinserted. Apply rows are deleted before their payments because that delete joins
        /// PS_DOC_PMT. IsReadyForCalc ends at 0.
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

        /// <summary>
        /// Reverse of the procedure above: it copies document DocID into the cart for calculation.
        /// Cart lines are replaced wholesale, with PriceSource 'Base' and ExternalId = LIN_SEQ_NO,
        /// the key the write-back matches on. Cart discounts whose id appears on the document are
        /// replaced by every line discount ('L' with a line) and header discount ('H' without one),
        /// with IsOrderDiscount set to 1 when LIN_SEQ_NO is NULL. Header rows carrying a line
        /// number are then removed from the document. Gift and loyalty cart rows no longer among
        /// the document's payments are marked IsDeleted, which excludes them from the next
        /// write-back. IsReadyForCalc becomes 1.
        /// </summary>
        private string DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalSetCounterpointTicketTobLoyalCart')
Begin
DROP PROCEDURE [dbo].[bLoyalSetCounterpointTicketTobLoyalCart]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalSetCounterpointTicketTobLoyalCart]
	@DocID		T_DOC_ID,
	@CartUid	UniqueIdentifier,
	@DeviceCode	varchar(45),
	@StoreCode	varchar(45)
AS
BEGIN
	SET NOCOUNT ON;
 
	DELETE FROM bLoyalCartLines WHERE CartUid = @CartUid;
 
	INSERT INTO bLoyalCartLines (
		CartUid, ProductCode, ProductName, Quantity, Weight, Price,
		PriceSource, ExternalId, ProductDimension1, ProductDimension2,
		ProductDimension3, Tax
	)
	SELECT
		@CartUid, l.ITEM_NO, l.DESCR, l.QTY_SOLD, l.UNIT_WEIGHT, l.PRC,
		'Base', l.LIN_SEQ_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR,
		l.TAX_AMT_ALLOC
	FROM PS_DOC_LIN l
	WHERE l.DOC_ID = @DocID
	ORDER BY l.LIN_SEQ_NO;
 
	DECLARE @bLoyalLineDiscountCode  varchar(45);
	DECLARE @bLoyalOrderDiscountCode varchar(45);
	DECLARE @GiftCardTendercode      varchar(45);
	DECLARE @LoyaltyTenderCode       varchar(45);
 
	SELECT
		@bLoyalLineDiscountCode  = bLoyalLineDiscountCode,
		@bLoyalOrderDiscountCode = bLoyalOrderDiscountCode,
		@GiftCardTendercode      = bLoyalCounterpointGiftCardTenderCode,
		@LoyaltyTenderCode       = bLoyalCounterpointLoyaltyTenderCode
	FROM bLoyalConfiguration;
 
	DELETE c
	FROM bLoyalCartLineDiscounts c
	JOIN PS_DOC_DISC d ON c.CounterpointDiscountId = d.DISC_ID
	WHERE d.DOC_ID  = @DocID
	  AND c.CartUid = @CartUid;
 
	INSERT INTO bLoyalCartLineDiscounts (
		CartUid, IsOrderDiscount, Discount, DiscountPercent,
		CounterpointDiscountId, LineExternalId, DiscountSequenceNumber,
		CounterpointDiscountCode
	)
	SELECT
		@CartUid,
		CASE WHEN d.LIN_SEQ_NO IS NULL THEN 1 ELSE 0 END,
		d.DISC_AMT, d.DISC_PCT, d.DISC_ID,
		d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
	FROM PS_DOC_DISC d
	JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
	WHERE d.DOC_ID = @DocID
	  AND (
	      (d.APPLY_TO = 'L' AND d.LIN_SEQ_NO IS NOT NULL)
	   OR (d.APPLY_TO = 'H' AND d.LIN_SEQ_NO IS NULL)
	  );
 
	DELETE FROM PS_DOC_DISC
	WHERE APPLY_TO   = 'H'
	  AND DOC_ID     = @DocID
	  AND LIN_SEQ_NO IS NOT NULL;
 
	UPDATE g
	SET g.IsDeleted = 1
	FROM bLoyalCartGiftAndLoyalty g
	WHERE g.CartUid      = @CartUid
	  AND g.IsNewGiftCard = 0
	  AND (g.TenderCode  = @GiftCardTendercode OR g.TenderCode = @LoyaltyTenderCode)
	  AND NOT EXISTS (
	      SELECT 1 FROM PS_DOC_PMT p
	      WHERE p.PMT_SEQ_NO = g.PaymentSequenceNumber
	        AND p.PAY_COD    = g.TenderCode
	        AND p.DOC_ID     = @DocID
	  );
 
	UPDATE bLoyalCarts SET IsReadyForCalc = 1 WHERE CartUid = @CartUid;
 
END
GO
";

        /// <summary>
        /// After-commit hook that exits when IsbLoyalEnabled is 0; a NULL or missing setting lets
        /// it run. The cart is the first bLoyalCarts row for the header's store and station. A
        /// plain ticket (DOC_TYP and TKT_TYP 'T', DEP_ONLY_TKT 'N') is logged to
        /// bLoyalTransactions, and its cart gift and loyalty rows are copied with the ticket number
        /// and date. For DOC_TYP 'R', it returns when there is no snippet product line; otherwise
        /// it deletes those lines' child rows first, since each child delete finds the sequence
        /// numbers through PS_DOC_LIN, and then the lines themselves. Types V, T, H, Q, O and L
        /// clear all four cart tables. Errors go to bLoyalExceptions.
        /// </summary>
        private string DropAndCreatebLoyalAfterCommitStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_AFTER_PS_TE_COMMIT_DOC')
Begin
DROP PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_COMMIT_DOC]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyal_AFTER_PS_TE_COMMIT_DOC]
@DocID T_DOC_ID,
@DocAction T_FLG
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @IsbLoyalEnabled BIT;
	SET @IsbLoyalEnabled = (SELECT TOP 1 IsbLoyalEnabled FROM bLoyalConfiguration);
	IF(@IsbLoyalEnabled = 0)
	    RETURN;

    Declare @DocType varchar(45);
	Declare @CartUid varchar(45);
	Declare @CustNo varchar(45);
	Declare @DeviceCode varchar(45);
	Declare @StoreCode varChar(45);
	Declare @TicketNo varchar(45);
	Declare @TicketDate DateTime2;
	Declare @SnippetProductCode varchar(45);
	Declare @TicketType varchar(45);
	Declare @IsDepositTicketType varchar(45);

	set ansi_warnings on;

	SELECT @DeviceCode = STA_ID, @StoreCode = STR_ID, @CustNo = CUST_NO,
	       @DocType = DOC_TYP, @TicketNo = TKT_NO, @TicketDate = LST_MAINT_DT
	FROM PS_DOC_HDR WHERE DOC_ID = @DocID;

	SELECT @TicketType = TKT_TYP, @IsDepositTicketType = DEP_ONLY_TKT
	FROM VI_PS_DOC_HDR WHERE DOC_ID = @DocID;

	SET @CartUid = (SELECT TOP 1 CartUid FROM bLoyalCarts WHERE StoreCode = @StoreCode AND DeviceCode = @DeviceCode);
	SET @SnippetProductCode = (SELECT TOP 1 bLoyalSnippetProductCode FROM bLoyalConfiguration);

	Begin Try

	if (@DocType = 'T' and @TicketType = 'T' and @IsDepositTicketType = 'N')
	begin
		Insert Into bLoyalTransactions (CounterpointTicketNumber, CounterpointDocId, CounterpointTicketDate, CustomerCode, CartUid, DeviceCode, StoreCode) values (@TicketNo, @DocId, @TicketDate, @CustNo, @CartUid, @DeviceCode, @StoreCode);
		Insert Into bLoyalTransactionGiftAndLoyalty (CartUid, CounterpointTicketNumber, CounterpointLineSequenceNumber, CustomerCode, CardNumber, TenderCode, TransactionCode, Amount, PaymentSequenceNumber, IsNewGiftCard, IsDeleted, Created) (Select CartUid,@TicketNo, CounterpointLineSequenceNumber, CustomerCode, CardNumber, TenderCode, TransactionCode, Amount, PaymentSequenceNumber, IsNewGiftCard, IsDeleted, @TicketDate from bLoyalCartGiftAndLoyalty where CartUid = @CartUid);
	end

	if (@DocType = 'R')
	begin
		Declare @SequenceNo int;
		set @SequenceNo = (select top 1 Lin_Seq_No from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID); 
		IF (@SequenceNo is null or @SequenceNo = 0)
			return;

		Delete PS_DOC_LIN_EXT where LIN_SEQ_NO_EXT in (select LIN_SEQ_NO from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID) and DOC_ID_EXT = @DocID;
		Delete PS_DOC_DISC where LIN_SEQ_NO in (select LIN_SEQ_NO from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID) and DOC_ID = @DocID;
		Delete PS_DOC_LIN_PRICE where LIN_SEQ_NO in (select LIN_SEQ_NO from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID) and DOC_ID = @DocID;
		Delete PS_DOC_LIN_LOY where LIN_SEQ_NO in (select LIN_SEQ_NO from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID) and DOC_ID = @DocID;
		Delete PS_DOC_LIN_PROMPT where LIN_SEQ_NO in (select LIN_SEQ_NO from PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID) and DOC_ID = @DocID;
		Delete PS_DOC_LIN where ITEM_NO = @SnippetProductCode and DOC_ID = @DocID;
		
	end

	if (@DocType = 'V' or @DocType = 'T' or @DocType = 'H' or @DocType = 'Q' or @DocType = 'O' or @DocType = 'L')
	begin	
	Delete bLoyalCarts where CartUid = @CartUid;
	Delete bLoyalCartLines where CartUid = @CartUid;
	Delete bLoyalCartLineDiscounts where CartUid = @CartUid;
	Delete bLoyalCartGiftAndLoyalty where CartUid = @CartUid;
	end
	End Try
	Begin Catch
			 Insert into bLoyalExceptions (StoredProcedureName, ExceptionMessage) values ('AfterCommitDoc', LEFT(ERROR_MESSAGE(), 225));
	End Catch

END
GO

";

        /// <summary>
        /// Runs last so that sp_refreshview rebuilds the stored metadata of these five views
        /// against the table definitions as they stand after the script. The commit procedure reads
        /// TKT_TYP and DEP_ONLY_TKT through VI_PS_DOC_HDR.
        /// </summary>
        private string RefreshVI_DOC_HDR_VIEW = @" begin
exec SP_REFRESHVIEW VI_PS_DOC_HDR;
exec SP_REFRESHVIEW VI_PS_TKT_HIST;
exec SP_REFRESHVIEW VI_PS_ORD_HIST;
exec SP_REFRESHVIEW VI_PS_VOID_HIST;
exec SP_REFRESHVIEW VI_PS_LWY_HIST;
end  
								";

        /// <summary>
        /// The version reported by these three overrides, 1.0.1, matches the row that
        /// MigrationQuery inserts into bLoyalMigrations.
        /// </summary>
        public override int Major => 1;
        public override int Minor => 0;
        public override int Revision => 1;
        /// <summary>
        /// The order differs from the field order and matters. The version row comes first, then
        /// tables and configuration columns, then procedures, with the view refresh last. Each
        /// CREATE PROCEDURE must open its own batch, and the GO lines inside each procedure string
        /// provide that, separating it from whatever text precedes it. The strings are joined with
        /// no separator, so each one depends on its own leading or trailing newline or semicolon to
        /// keep statements apart; for example, MigrationQuery ends in a semicolon and the next
        /// string opens with a newline.
        /// </summary>
        public override string Query => MigrationQuery + CreatebLoyalCartPaymentsTable + CreatebLoyalTransactionPaymentsTable + CreatebLoyalCartLinesTable + ConfigurationGiftCardUpdate + ConfigurationLoyaltyUpdate + CreatebLoyalVoidedTransactionsTable + ConfigurationGiftCardCodesUpdate + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure + DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure + DropAndCreatebLoyalAfterCommitStoredProcedure + DropAndCreatebLoyalAfterUnCommitStoredProcedure + RefreshVI_DOC_HDR_VIEW;
    }
}
