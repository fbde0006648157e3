/*
 * Builds one T-SQL script that installs the cart tables, the settings table, extra extension
 * columns and the stored procedures that move cart data between ticket documents (the PS_DOC_*
 * tables) and the bLoyalCarts tables. Query joins private string fields in a fixed order: the
 * version row, then tables, then added columns, then procedures, with each called procedure
 * created before its caller. When the script runs, bLoyal_BEFORE_PS_TE_COMMIT_DOC drives the flow.
 * It strips the snippet item, asks bLoyalCheckForBypass whether to skip, then runs
 * bLoyalOrphanCartCheck, bLoyalFindCustomer and bLoyalCalculateCart in one transaction.
 * bLoyalCalculateCart copies ticket to cart or cart to ticket, depending on the cart's
 * IsCalculatedCart flag.
 */
using System.Linq;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Overrides Migration's version members and Query, and keeps all of its SQL in private string
    /// fields that Query concatenates. To change a step, edit its field. To add a step, you also
    /// have to append the new field to Query at a point where every table, column and procedure it
    /// uses already exists.
    /// </summary>
    public class Migration_1_0_0 : Migration
    {
        /// <summary>
        /// Major, Minor and Revision together give 1.0.0, which is the same triple MigrationQuery
        /// inserts into bLoyalMigrations. Changing one without the other leaves the stored row out
        /// of step with this class.
        /// </summary>
        public override int Major => 1;

        /// <summary>
        /// Minor is 0. With Major and Revision, it must match the (1, 0, 0) values that
        /// MigrationQuery writes.
        /// </summary>
        public override int Minor => 0;

        /// <summary>
        /// Revision is 0, the third part of the 1.0.0 version recorded by MigrationQuery.
        /// </summary>
        public override int Revision => 0;

        /// <summary>
        /// Query is rebuilt from the instance fields on every read, and those fields are
        /// initialized before any instance member can run. The order matters. The version row goes
        /// first. The three cart tables are dropped and rebuilt, losing their rows, while the
        /// exception, transaction, configuration and grid tables are only created when missing.
        /// Columns on bLoyalConfiguration and the *_EXT tables are added before any procedure that
        /// reads them, because SQL Server refuses to create a procedure that names a missing column
        /// of an existing table. Called procedures come before bLoyalCalculateCart and
        /// bLoyal_BEFORE_PS_TE_COMMIT_DOC.
        /// </summary>
        public override string Query => MigrationQuery + CreatebLoyalCartTable + CreatebLoyalCartLinesTable + CreatebLoyalCartLineDiscountsTable +
            CreatebLoyalExceptionTransactionsTable + CreatebLoyalTransactionsTable + CreatebLoyalConfigurationTable + AddLoggingToConfigurationTableStoredProcedure
            + CreateEnablebLoyalButton + ConfigurationUseCustomerSalesRepUpdate +  CreateItemGriddedTable +
            AlterHDRExtentionTableStoredProcedure + DropAndCreateFindCustomerStoredProcedure + DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure +
            DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure + DropAndCreatebLoyalSetCalculatedCartToCounterpointStoredProcedure + DropAndCreateCalculateCartStoredProcedure
            + DropAndCreatebLoyalCheckOrphanCartStoredProcedure + DropAndCreatebLoyalCheckForBypass +  DropAndCreatebLoyalBeforeCommitStoredProcedure;
         
        /// <summary>
        /// Empties bLoyalMigrations before inserting (1, 0, 0), so afterwards the table holds a
        /// single row for the version just applied. This runs first in Query and does not create
        /// bLoyalMigrations, so that table must already exist.
        /// </summary>
        private string MigrationQuery = "Delete bLoyalMigrations; Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 0);";

        /// <summary>
        /// Drops bLoyalCarts when present and recreates it, so every run of Query discards all
        /// carts. The table has no key. bLoyalFindCustomer and bLoyalCalculateCart find a cart by
        /// DeviceCode and StoreCode with TOP 1 ordered by CartUid, then address it by CartUid.
        /// IsCalculatedCart decides which way bLoyalCalculateCart copies data, and
        /// bLoyalSetCalculatedCartToCounterpoint resets it to 0. The money and points columns are
        /// not null with default 0, so a cart inserted with only identity, customer and payment
        /// fields starts its other totals at zero. RowVersion changes on every update of a row.
        /// </summary>
        private string CreatebLoyalCartTable = @"IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalCarts' AND TABLE_SCHEMA = 'dbo')
begin
	Drop Table bLoyalCarts;
end

CREATE TABLE bLoyalCarts(
    CartUid uniqueidentifier,
	IsCalculatedCart bit default 0,
	IsOrder bit not null default 0,
	IsReadyForCalc bit not null default 0,
	SourceExternalId varchar(225) default null,
    DeviceCode varchar(225),
	StoreCode varchar(225),
	SalesRep varchar(225),
	CustomerCode varchar(225),
	CustomerCategoryCode varchar(225),
	CustomerFirstName varchar(225),
	CustomerLastName varchar(225),
	CustomerEmail varchar(225),
	CustomerPhoneNumber varchar(225),
	CustomerAddress varchar(225),
	CustomerAddress2 varchar(225),
	CustomerCity varchar(225),
	CustomerPostalCode varchar(225),
	CustomerStateCode varchar(225),
	CustomerCountryCode varchar(225),
	CustomerCompany varchar(225),
	CounterpointPaymentSequenceNumber int default 0,
	CounterpointPaymentTotal money not null default 0,
	CounterpointTicketTotal money not null default 0,
	LoyaltyPointsStarting int not null default 0,
	LoyaltyPointsAccrued int not null default 0,
	LoyaltyPointsUsed int not null default 0,
	LoyaltyPointsTotal int not null default 0,
	LoyaltyCurrencyStarting money not null default 0,
	LoyaltyCurrencyAccrued money not null default 0,
	LoyaltyCurrencyUsed money not null default 0,
	LoyaltyCurrencyTotal money not null default 0,
	RowVersion rowversion);";

        /// <summary>
        /// Dropped and rebuilt on each run, like bLoyalCarts; rows belong to a cart only through
        /// CartUid. ExternalId holds the ticket's LIN_SEQ_NO as text.
        /// bLoyalSetCounterpointTicketTobLoyalCart writes it there, and
        /// bLoyalSetCalculatedCartToCounterpoint reads it back into an int variable to find the
        /// same ticket line, so a value that is not numeric makes that conversion fail. IsSalePrice
        /// chooses whether SalePrice or Price goes onto the ticket line. IsTaxable defaults to 1,
        /// so only lines explicitly set to 0 lose their tax.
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
	PriceSource varchar(225),
	IsSalePrice bit not null default 0,
	IsTaxable bit not null default 1,
	ExternalId varchar(225));";

        /// <summary>
        /// Dropped and rebuilt on each run. Each row is one discount of a cart. Rows with
        /// IsOrderDiscount 0 are line discounts tied to a ticket line through LineExternalId, which
        /// holds the LIN_SEQ_NO. Rows with IsOrderDiscount 1 are header discounts with no line.
        /// DiscountSequenceNumber carries the ticket's DISC_SEQ_NO.
        /// bLoyalSetCalculatedCartToCounterpoint writes it back as DISC_SEQ_NO and removes its
        /// working rows by it, so rows of one cart that share a number are written and removed
        /// together in one pass. CounterpointDiscountCode tells whether a row uses the configured
        /// line or order code.
        /// </summary>
        private string CreatebLoyalCartLineDiscountsTable = @"
IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalCartLineDiscounts' AND TABLE_SCHEMA = 'dbo')
begin
	Drop Table bLoyalCartLineDiscounts;
end

Create Table bLoyalCartLineDiscounts (
	Discount money not null default 0,
    CartUid uniqueidentifier,
	ProductCode varchar(225),
	DiscountPercent decimal(5,2),
	DiscountReasonCode varchar(225),
	CounterpointDiscountId bigint,
	CounterpointDiscountCode varchar(225),
	LineExternalId varchar(225),
	DiscountSequenceNumber int, 
	IsOrderDiscount bit default 0,);

";

        /// <summary>
        /// This table is created only when missing, so logged errors survive a rerun. Date takes
        /// the server's local time by default. ExceptionMessage is varchar(225), so a longer
        /// ERROR_MESSAGE() is cut to 225 characters before it is logged.
        /// </summary>
        private string CreatebLoyalExceptionTransactionsTable = @"IF NOT EXISTS(SELECT* FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalExceptions' AND TABLE_SCHEMA = 'dbo')
begin
Create Table bLoyalExceptions(
StoredProcedureName varchar(225),
ExceptionMessage varchar(225),
Date DateTime2 not null default GETDATE()
);
end

";

        /// <summary>
        /// Created only when missing, so rows from earlier runs survive a rerun.
        /// CounterpointTicketDate defaults to the server's local time at insert, and Submitted and
        /// FailureCount start at 0 for each new row. CartUid here is varchar(225), not
        /// uniqueidentifier as in the cart tables.
        /// </summary>
        private string CreatebLoyalTransactionsTable = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalTransactions' AND TABLE_SCHEMA = 'dbo')
begin
Create Table bLoyalTransactions (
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
        /// Created only when missing, so settings survive a rerun; later steps add the
        /// IsbLoyalEnabled, IsUseCustomerSalesRep and IsLogging flag columns. The procedures treat
        /// this table as a single row of settings. bLoyalRemoveSnippetProductFromTicket and both
        /// cart-copy procedures read the codes with plain scalar subqueries, which raise an error
        /// when there is more than one row and give NULL when there is none. bLoyalFindCustomer,
        /// bLoyalCheckForBypass and the reason-code lookup in bLoyalSetCalculatedCartToCounterpoint
        /// take TOP 1 instead.
        /// </summary>
        private string CreatebLoyalConfigurationTable = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'bLoyalConfiguration' AND TABLE_SCHEMA = 'dbo')
begin 
Create Table bLoyalConfiguration (
	bLoyalSnippetProductCode varchar(225),
	bLoyalCustomerCategoryCode varchar(225),	
	bLoyalLineDiscountCode varchar(225),
	bLoyalOrderDiscountCode varchar(225),
	bLoyalCounterpointReasonCode varchar(225)
);
end
";

        /// <summary>
        /// Adds IsbLoyalEnabled only when it is absent. Because the column is not null with a
        /// default, any existing configuration row receives 0. bLoyalCheckForBypass then returns 1,
        /// so the commit procedure skips its cart steps until the flag is set to 1.
        /// </summary>
        private string CreateEnablebLoyalButton = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE  TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'IsbLoyalEnabled')
BEGIN
ALTER TABLE bLoyalConfiguration ADD IsbLoyalEnabled bit not null default 0;
END
GO";

        /// <summary>
        /// Adds IsUseCustomerSalesRep only when it is absent, and any existing rows receive 0.
        /// bLoyalFindCustomer replaces the ticket's SLS_REP with the customer's own rep only when
        /// this flag is 1 and the customer's SLS_REP is not empty. At 0, the ticket keeps its rep.
        /// </summary>
        private string ConfigurationUseCustomerSalesRepUpdate = @"IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'IsUseCustomerSalesRep')
BEGIN
  ALTER TABLE bLoyalConfiguration ADD IsUseCustomerSalesRep bit not null default 0;
END
GO

";

        /// <summary>
        /// Creates bLoyalGridItemsCodes only when sysobjects has no object of that name, so
        /// existing rows survive a rerun. The lookup checks the name alone, so an object of any
        /// other type with that name also prevents creation. All five columns are varchar(max).
        /// </summary>
        private string CreateItemGriddedTable = @"If not exists (select name from sysobjects where name = 'bLoyalGridItemsCodes') begin CREATE TABLE bLoyalGridItemsCodes(ItemNumber varchar(max), ProductVariantCode varchar(max), Dim1 varchar(max), Dim2 varchar(max), Dim3 varchar(max)) end GO";

    /// <summary>
    /// Moves the cart's customer onto the ticket, but only when the device/store cart has a
    /// non-empty CustomerCode, IsCalculatedCart 1, and a CartUid equal to the ticket's
    /// USER_BLOYAL_CARTUID; otherwise it returns. An existing AR_CUST row gets the cart's contact
    /// fields. NAM becomes CustomerCompany for name type 'B' when a company is set, and 'First
    /// Last' for other types (a NULL first name with last name 'Lee' gives ' Lee'); otherwise NAM
    /// is kept. A customer not yet in AR_CUST is inserted from the cart with the ticket's sales
    /// rep. Contact row 1 is created if the ticket has none, and the ticket's contact rows then
    /// copy AR_CUST.
    /// </summary>
    private string DropAndCreateFindCustomerStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalFindCustomer')
Begin
DROP PROCEDURE [dbo].[bLoyalFindCustomer]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalFindCustomer]
	@DocID T_DOC_ID
AS
BEGIN
	SET NOCOUNT ON;
	SET ANSI_WARNINGS ON;
 
	DECLARE @CustNum				varchar(45);
	DECLARE @CPCustNum				varchar(45);
	DECLARE @SalesRep				varchar(45);
	DECLARE @TktSalesRep			varchar(45);
	DECLARE @CartUid				uniqueidentifier;
	DECLARE @DeviceCode				varchar(45);
	DECLARE @StoreCode				varchar(45);
	DECLARE @IsCalculatedCart		bit;
	DECLARE @UseCustomerSalesRep	bit;
	DECLARE @CPCartUid				uniqueidentifier;
	DECLARE @NameType				varchar(45);
	DECLARE @bLoyalCompany			varchar(45);
 
	SELECT
		@DeviceCode  = h.STA_ID,
		@StoreCode   = h.STR_ID,
		@CPCustNum   = h.CUST_NO,
		@TktSalesRep = h.SLS_REP,
		@CPCartUid   = e.USER_BLOYAL_CARTUID
	FROM PS_DOC_HDR h
	LEFT JOIN PS_DOC_HDR_EXT e ON e.DOC_ID_EXT = h.DOC_ID
	WHERE h.DOC_ID = @DocID;
 
	SELECT TOP 1
		@CartUid          = CartUid,
		@CustNum          = CustomerCode,
		@IsCalculatedCart = IsCalculatedCart,
		@bLoyalCompany    = CustomerCompany
	FROM dbo.bLoyalCarts
	WHERE DeviceCode = @DeviceCode
	  AND StoreCode  = @StoreCode
	ORDER BY CartUid;
 
	IF (
		@CustNum IS NULL OR @CustNum = ''
		OR @IsCalculatedCart IS NULL OR @IsCalculatedCart = 0
		OR @CPCartUid IS NULL OR @CPCartUid != @CartUid
	)
		RETURN;
 
	SELECT
		@SalesRep            = a.SLS_REP,
		@NameType            = a.CUST_NAM_TYP,
		@UseCustomerSalesRep = c.IsUseCustomerSalesRep
	FROM AR_CUST a
	CROSS JOIN (SELECT TOP 1 IsUseCustomerSalesRep FROM bLoyalConfiguration ORDER BY 1) c
	WHERE a.CUST_NO = @CustNum;
 
	IF EXISTS (SELECT 1 FROM AR_CUST WHERE CUST_NO = @CustNum)
	BEGIN
		UPDATE dbo.PS_DOC_HDR
		SET
			CUST_NO = @CustNum,
			SLS_REP = CASE
			              WHEN @SalesRep IS NOT NULL AND @SalesRep != '' AND @UseCustomerSalesRep = 1
			                   THEN @SalesRep
			              ELSE SLS_REP
			          END
		WHERE DOC_ID = @DocID;
 
		UPDATE dbo.AR_CUST
		SET
			FST_NAM      = c.CustomerFirstName,
			LST_NAM      = c.CustomerLastName,
			EMAIL_ADRS_1 = c.CustomerEmail,
			PHONE_1      = c.CustomerPhoneNumber,
			ADRS_1       = c.CustomerAddress,
			ADRS_2       = c.CustomerAddress2,
			CITY         = c.CustomerCity,
			STATE        = c.CustomerStateCode,
			CNTRY        = c.CustomerCountryCode,
			ZIP_COD      = c.CustomerPostalCode,
			NAM          = CASE
			                   WHEN @bLoyalCompany IS NOT NULL AND @bLoyalCompany != '' AND @NameType = 'B'
			                        THEN c.CustomerCompany
			                   WHEN @NameType != 'B'
			                        THEN COALESCE(c.CustomerFirstName, '') + ' ' + COALESCE(c.CustomerLastName, '')
			                   ELSE AR_CUST.NAM
			               END
		FROM dbo.AR_CUST
		JOIN (
			SELECT TOP 1
				CustomerCode, CustomerFirstName, CustomerLastName, CustomerEmail,
				CustomerPhoneNumber, CustomerAddress, CustomerAddress2, CustomerCity,
				CustomerStateCode, CustomerCountryCode, CustomerPostalCode, CustomerCompany
			FROM bLoyalCarts
			WHERE CartUid    = @CartUid
			  AND CustomerCode = @CustNum
			ORDER BY CartUid
		) c ON c.CustomerCode = AR_CUST.CUST_NO
		WHERE AR_CUST.CUST_NO = @CustNum;
	END
	ELSE
	BEGIN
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
		WHERE c.CartUid    = @CartUid
		  AND c.DeviceCode = @DeviceCode
		  AND c.StoreCode  = @StoreCode
		ORDER BY c.CartUid;
 
		UPDATE dbo.PS_DOC_HDR
		SET CUST_NO = @CustNum
		WHERE DOC_ID = @DocID;
	END
 
	MERGE PS_DOC_CONTACT AS target
	USING (SELECT @DocID AS DOC_ID, 1 AS CONTACT_ID) AS source
	ON target.DOC_ID = source.DOC_ID
	WHEN NOT MATCHED THEN
		INSERT (DOC_ID, CONTACT_ID) VALUES (source.DOC_ID, source.CONTACT_ID);
 
	UPDATE PS_DOC_CONTACT
	SET
		NAM          = c.NAM,
		FST_NAM      = c.FST_NAM,
		LST_NAM      = c.LST_NAM,
		SALUTATION   = c.SALUTATION,
		ADRS_1       = c.ADRS_1,
		ADRS_2       = c.ADRS_2,
		ADRS_3       = c.ADRS_3,
		CITY         = c.CITY,
		STATE        = c.STATE,
		ZIP_COD      = c.ZIP_COD,
		CNTRY        = c.CNTRY,
		PHONE_1      = c.PHONE_1,
		PHONE_2      = c.PHONE_2,
		NAM_TYP      = c.CUST_NAM_TYP,
		EMAIL_ADRS_1 = c.EMAIL_ADRS_1,
		EMAIL_ADRS_2 = c.EMAIL_ADRS_2,
		CONTCT_1     = c.CONTCT_1,
		CONTCT_2     = c.CONTCT_2,
		FAX_1        = c.FAX_1,
		FAX_2        = c.FAX_2
	FROM AR_CUST c
	WHERE PS_DOC_CONTACT.DOC_ID = @DocID
	  AND c.CUST_NO = @CustNum;
 
END
GO
";

    /// <summary>
    /// Deletes every ticket line whose ITEM_NO is the configured snippet product code. It returns
    /// without change when no line has that item, when the line found has LIN_SEQ_NO 0, or when the
    /// configured code is NULL, since ITEM_NO = NULL matches nothing. Child rows in the extension,
    /// discount, price, loyalty and prompt tables are deleted first. Each of those deletes finds
    /// its LIN_SEQ_NO values through a subquery on PS_DOC_LIN, so deleting PS_DOC_LIN first would
    /// leave the child rows behind.
    /// </summary>
    private string DropAndCreatebLoyalRemoveSnippetProductFromTicketStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalRemoveSnippetProductFromTicket')
Begin
DROP PROCEDURE [dbo].[bLoyalRemoveSnippetProductFromTicket]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO


CREATE PROCEDURE [dbo].[bLoyalRemoveSnippetProductFromTicket]
@DocID		T_DOC_ID
AS
BEGIN
SET NOCOUNT ON;
		Declare @SnippetProductCode varchar(45);

	set ansi_warnings on;
		set @SnippetProductCode = (select bLoyalSnippetProductCode from bLoyalConfiguration);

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
	 
END 
GO

";

        /// <summary>
        /// Writes a calculated cart onto the ticket, first clearing IsCalculatedCart so the next
        /// bLoyalCalculateCart pass copies ticket to cart instead. Cart lines are worked off a temp
        /// copy, and each pass deletes the rows it handled. When the ticket has the item, the line
        /// whose LIN_SEQ_NO equals ExternalId gets SalePrice with EXT_PRC = SalePrice × Quantity
        /// (4.50 × 2 = 9.00), or Price when the line is not on sale. IsTaxable 0 zeroes that line's
        /// tax. Otherwise a line is appended at the highest LIN_SEQ_NO plus 1 (3 gives 4); nothing
        /// is appended to a ticket with no lines. IsOrder clears tax on all lines. Ticket discounts
        /// with the configured codes are then replaced from the cart.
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
	@CartUid UniqueIdentifier,
	@DeviceCode varchar(45),
	@StoreCode varchar(45)
AS
BEGIN
SET NOCOUNT ON;

	Update bLoyalCarts set IsCalculatedCart = 0 where CartUid = @CartUid;

	begin

	Declare @TKTNo varchar(45);
	Declare @LineExternalId int;
	Declare @ItemNo varchar(45);
	Declare @NewLineSeqNo int;
	Declare @IsTaxable bit;
	Declare @IsSalePrice bit;
	Declare @IsOrder bit;
	Declare @bLoyalReasonCode varchar(45);

	Declare @ItemStockLocationId varchar (45);
	Declare @ItemPriceLocationId varchar(45);

	select Top 1 @IsOrder = IsOrder from bLoyalCarts where CartUid = @CartUid;
	select Top 1 @TKTNO = TKT_NO from PS_DOC_HDR Where DOC_ID = @DocID;
	select top 1 @ItemStockLocationId = STK_LOC_ID, @ItemPriceLocationId = PRC_LOC_ID from PS_STR_CFG_PS where STR_ID = @StoreCode; 
	select top 1 @bLoyalReasonCode = bLoyalCounterpointReasonCode from bLoyalConfiguration;
	
	select * into #TempLineTable From bLoyalCartLines where CartUid = @CartUid;
	while Exists(select * from #TempLineTable)
	begin
		select Top 1 @LineExternalId = ExternalId, @ItemNo = ProductCode, @IsTaxable = IsTaxable, @IsSalePrice = IsSalePrice from #TempLineTable;
		If Exists (select Top 1 * from PS_DOC_LIN where ITEM_NO = @ItemNo and DOC_ID = @DocID)
		begin
			If (@IsSalePrice = 1)
			begin
				Update PS_DOC_LIN set PRC = l.SalePrice, EXT_PRC = l.SalePrice * l.Quantity, CALC_PRC = l.SalePrice, PRC_OVRD_REAS = @bLoyalReasonCode, ORIG_QTY = l.Quantity, HAS_PRC_OVRD = 'Y' from #TempLineTable l where l.ProductCode = @ItemNo and DOC_ID = @DOCID AND ITEM_NO = @ItemNo and LIN_SEQ_NO = @LineExternalId and l.ExternalId = @LineExternalId;
			End			
			If (@IsTaxable = 0)
			begin
				Update PS_DOC_LIN set TAX_AMT_ALLOC ='0' , NORM_TAX_AMT_ALLOC ='0', IS_TXBL='N' WHERE DOC_ID = @DOCID AND ITEM_NO = @ItemNo and LIN_SEQ_NO = @LineExternalId;
				Update PS_DOC_HDR set TAX_OVRD_REAS = @bLoyalReasonCode where DOC_ID = @DocID;
			end			
			If (@IsSalePrice = 0)
			begin
			Update PS_DOC_LIN set PRC = cl.Price, CALC_PRC = cl.Price,  ORIG_QTY = cl.Quantity from #TempLineTable cl where ITEM_NO = @ItemNo and DOC_ID = @DocId and cl.ProductCode = @ItemNo and LIN_SEQ_NO = @LineExternalId and cl.ExternalId = @LineExternalId;
			Update PS_DOC_LIN_PRICE set UNIT_PRC = cl.Price from #TempLineTable cl where LIN_SEQ_NO = @LineExternalId and DOC_ID = @DocId and cl.ProductCode = @ItemNo and cl.ExternalId = @LineExternalId; 
			end
		end
	else
		begin
			set @NewLineSeqNo = ((select top 1 LIN_SEQ_NO from PS_DOC_LIN where DOC_ID = @DocID order by LIN_SEQ_NO desc) + 1);
			If (@NewLineSeqNo is not null)
			begin
			Insert Into PS_DOC_LIN (DOC_ID, TKT_NO, STR_ID, STA_ID, STK_LOC_ID, PRC_LOC_ID, QTY_UNIT, LIN_TYP, HAS_PRC_OVRD, Unit_RETL_VAL, EXT_PRC, GROSS_EXT_PRC, CALC_PRC, CALC_EXT_PRC, UNIT_COST, REG_PRC, LIN_GUID, Item_NO, DESCR, ITEM_VEND_NO, QTY_SOLD, UNIT_WEIGHT, PRC, PRESUMED_COST, LIN_SEQ_NO, CATEG_COD, SUBCAT_COD, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR) 
			(select @DocID, @TKTNo, @StoreCode, @DeviceCode, @ItemStockLocationId, @ItemPriceLocationId, i.STK_UNIT, 'S', 'Y', c.Price, c.Price, c.Price, c.Price, c.Price, c.Cost, i.REG_PRC, NEWID(), i.ITEM_NO, i.DESCR, i.ITEM_VEND_NO ,c.Quantity, c.Weight, c.Price, c.Cost, @NewLineSeqNo, i.CATEG_COD, i.SUBCAT_COD, c.ProductDimension1, c.ProductDimension2, c.ProductDimension3 from #TempLineTable c join IM_ITEM i on c.ProductCode = i.Item_NO where c.ProductCode = @ItemNo and c.CartUid = @CartUid and i.ITEM_NO = c.ProductCode and (c.ExternalId = @LineExternalId or @LineExternalId is null));
			Insert Into PS_DOC_LIN_PRICE (DOC_ID, LIN_SEQ_NO, PRC_JUST_STR, QTY_PRCD, UNIT_PRC, DIM_1_UPR, DIM_2_UPR, DIM_3_UPR) select @DocID, @NewLineSeqNo, 'Price-1', l.Quantity, l.Price, l.ProductDimension1, l.ProductDimension2, l.ProductDimension3 from #TempLineTable l where l.CartUid = @CartUid and l.ProductCode = @ItemNo and (l.ExternalId = @LineExternalId or @LineExternalId is null);
			end
		end		
		begin
		delete #TempLineTable where ProductCode = @ItemNo and CartUid = @CartUid and (ExternalId = @LineExternalId or @LineExternalId is null);
		end
	end
	end

	IF (@IsOrder = 1)
	begin
		Update PS_DOC_LIN SET TAX_AMT_ALLOC ='0' , NORM_TAX_AMT_ALLOC ='0', IS_TXBL='N', PRC_OVRD_REAS = @bLoyalReasonCode WHERE DOC_ID = @DocID;
		Update PS_DOC_HDR SET TAX_OVRD_REAS = @bLoyalReasonCode Where DOC_ID = @DocID;
	end
	
	begin
	Declare @ProductCode varchar(225);
	Declare @IsOrderDiscount bit;
	Declare @DiscountLineExternalId int;
	Declare @DiscountSeqNo int; 
	
	Declare @bLoyalLineDiscountCode varchar(45) = (select bLoyalLineDiscountCode from bLoyalConfiguration);
	Declare @bLoyalOrderDiscountCode varchar(45) = (select bLoyalOrderDiscountCode from bLoyalConfiguration);

	select * into #TempDiscountTable From bLoyalCartLineDiscounts where CartUid = @CartUid;
	begin
	DELETE d FROM PS_DOC_DISC d join PS_DISC_COD c on c.DISC_ID = d.DISC_ID where d.DOC_ID = @DocID and (c.DISC_COD = @bLoyalLineDiscountCode or c.DISC_COD = @bLoyalOrderDiscountCode);
	end

    while Exists(select * from #TempDiscountTable)
	begin
		begin
		select Top 1 @ProductCode = ProductCode, @IsOrderDiscount = IsOrderDiscount, @DiscountSeqNo = DiscountSequenceNumber, @DiscountLineExternalId = LineExternalId from #TempDiscountTable;
		end
		If (@IsOrderDiscount = 0)
		begin
			Insert Into PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, LIN_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED) 
			select @DocID, @DiscountSeqNo, @DiscountLineExternalId, d.counterpointDiscountId, 'L', 'A', d.discount, d.DiscountPercent, 0  from #TempDiscountTable d where d.Cartuid = @CartUid and d.DiscountSequenceNumber = @DiscountSeqNo and d.CounterpointDiscountCode = @bLoyalLineDiscountCode; 
		end
		Else
		begin
			Insert Into PS_DOC_DISC (DOC_ID, DISC_SEQ_NO, DISC_ID, APPLY_TO, DISC_TYP, DISC_AMT, DISC_PCT, DISC_AMT_SHIPPED) 
			select @DocID, @DiscountSeqNo, d.counterpointDiscountId, 'H', 'A', d.discount, d.DiscountPercent, 0  from #TempDiscountTable d where d.Cartuid = @CartUid and d.DiscountSequenceNumber = @DiscountSeqNo and d.CounterpointDiscountCode = @bLoyalOrderDiscountCode; 
		end
		begin
		Delete #TempDiscountTable where DiscountSequenceNumber = @DiscountSeqNo and CartUid = @CartUid; 
		end
	end
	end
END   
GO
";

    /// <summary>
    /// Copies the ticket into the cart. Cart lines are replaced wholesale by the ticket's lines,
    /// with ExternalId set to LIN_SEQ_NO and PriceSource set to 'Base'. Cart discounts using the
    /// configured line or order codes are left in place, so bLoyalSetCalculatedCartToCounterpoint
    /// can write them back later. Cart discounts with other codes that are still on the ticket are
    /// deleted and re-read from PS_DOC_DISC, as line rows (APPLY_TO 'L' with a line) or order rows
    /// (APPLY_TO 'H' with no line). If either configured code is NULL, the != tests are never true,
    /// so no ticket discount is copied.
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
	@CartUid UniqueIdentifier,
	@DeviceCode varchar(45),
	@StoreCode varchar(45)
AS
BEGIN
SET NOCOUNT ON;

	Delete bLoyalCartLines where CartUid = @CartUid;
	Insert Into bLoyalCartLines (CartUid, ProductCode, ProductName, Quantity, Weight, Price, PriceSource, ExternalId, ProductDimension1, ProductDimension2, ProductDimension3)
	select @CartUid, l.ITEM_NO, l.DESCR, l.QTY_SOLD, l.UNIT_WEIGHT, l.PRC, 'Base', l.LIN_SEQ_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR from PS_DOC_LIN l where l.DOC_ID = @DocID;
	
	begin
	Declare @bLoyalLineDiscountCode varchar(45) = (select bLoyalLineDiscountCode from bLoyalConfiguration);
	Declare @bLoyalOrderDiscountCode varchar(45) = (select bLoyalOrderDiscountCode from bLoyalConfiguration);
	
	-- Just Delete CP specific Discounts from our tables and re-add them.
	begin
	DELETE c FROM bLoyalCartLineDiscounts c join PS_DOC_DISC d on c.CounterpointDiscountId = d.DISC_ID where d.DOC_ID = @DocID and c.CartUid = @CartUid and (c.CounterpointDiscountCode != @bLoyalLineDiscountCode and c.CounterpointDiscountCode != @bLoyalOrderDiscountCode);
	end
	-- Line Discount
	Insert Into bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)  select @CartUid, 0, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD from PS_DOC_DISC d join PS_DISC_COD c on d.DISC_ID = c.DISC_ID  where Doc_ID = @DocID and d.LIN_SEQ_NO is not null and d.APPLY_TO = 'L' And c.DISC_COD != @bLoyalLineDiscountCode and c.DISC_COD != @bLoyalOrderDiscountCode;
	-- Order Discount
	Insert Into bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)  select @CartUid, 1, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD from PS_DOC_DISC d join PS_DISC_COD c on d.DISC_ID = c.DISC_ID  where Doc_ID = @DocID and d.LIN_SEQ_NO is null  and d.APPLY_TO = 'H' And c.DISC_COD != @bLoyalLineDiscountCode and c.DISC_COD != @bLoyalOrderDiscountCode;
	--Counterpoint puts a null lin seq no discount and then adds an order discount per line. We only need the total. 
	--Counterpoint will add back the delete discounts.
	Delete PS_DOC_DISC where Apply_To = 'H' and DOC_ID = @DocID and LIN_SEQ_NO is not null;
	end

END
GO
";

    /// <summary>
    /// Syncs the device/store cart with the ticket. Payments are aggregated with COALESCE, so a
    /// ticket with no payments gives sequence 0 and total 0, while 20.00 at sequence 1 plus 15.50
    /// at sequence 2 gives 2 and 35.50. Without a cart, one is inserted under the ticket's stored
    /// UID or NEWID(). Selecting from the one-row Dummy keeps that insert happening when the
    /// customer is blank or unknown, with customer fields left NULL. An existing cart is updated
    /// but keeps its customer fields when the ticket has no customer. The UID is saved on
    /// PS_DOC_HDR_EXT, IsCalculatedCart picks the copy direction (NULL for a new cart means ticket
    /// to cart), and SAL_TOT is stored last.
    /// </summary>
    private string DropAndCreateCalculateCartStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalCalculateCart')
Begin
DROP PROCEDURE [dbo].[bLoyalCalculateCart]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalCalculateCart]
	@DocID T_DOC_ID
AS
BEGIN
	SET NOCOUNT ON;
	SET ANSI_WARNINGS ON;
 
	DECLARE @CartUid						UniqueIdentifier;
	DECLARE @DeviceCode						varchar(45);
	DECLARE @StoreCode						varchar(45);
	DECLARE @CustNo							varchar(45);
	DECLARE @SalesRep						varchar(45);
	DECLARE @NameType						varchar(45);
	DECLARE @CounterpointPaymentSequenceNumber	int;
	DECLARE @CounterpointPaymentTotal			money;
	DECLARE @IsCalculatedCart					bit;
	DECLARE @CPCartUid							uniqueidentifier;
 
	SELECT
		@SalesRep  = h.SLS_REP,
		@DeviceCode = h.STA_ID,
		@StoreCode  = h.STR_ID,
		@CustNo     = h.CUST_NO,
		@CPCartUid  = e.USER_BLOYAL_CARTUID
	FROM PS_DOC_HDR h
	LEFT JOIN PS_DOC_HDR_EXT e ON e.DOC_ID_EXT = h.DOC_ID
	WHERE h.DOC_ID = @DocID;
 
	SELECT @NameType = CUST_NAM_TYP
	FROM AR_CUST
	WHERE CUST_NO = @CustNo;
 
	SELECT
		@CounterpointPaymentSequenceNumber = COALESCE(MAX(PMT_SEQ_NO), 0),
		@CounterpointPaymentTotal          = COALESCE(SUM(AMT), 0)
	FROM PS_DOC_PMT
	WHERE DOC_ID = @DocID;
 
	SELECT TOP 1
		@CartUid          = CartUid,
		@IsCalculatedCart = IsCalculatedCart
	FROM bLoyalCarts
	WHERE DeviceCode = @DeviceCode
	  AND StoreCode  = @StoreCode
	ORDER BY CartUid;
 
	IF (@CartUid IS NULL)
	BEGIN
		SET @CartUid = COALESCE(@CPCartUid, NEWID());
 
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
	END
	ELSE
	BEGIN
		UPDATE bLoyalCarts
		SET
			IsReadyForCalc                    = 0,
			SalesRep                          = @SalesRep,
			CounterpointPaymentSequenceNumber = @CounterpointPaymentSequenceNumber,
			CounterpointPaymentTotal          = @CounterpointPaymentTotal,
			CustomerCode                      = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.CUST_NO       ELSE CustomerCode END,
			CustomerCategoryCode              = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.CATEG_COD     ELSE CustomerCategoryCode END,
			CustomerFirstName                 = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.FST_NAM       ELSE CustomerFirstName END,
			CustomerLastName                  = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.LST_NAM       ELSE CustomerLastName END,
			CustomerAddress                   = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.ADRS_1        ELSE CustomerAddress END,
			CustomerAddress2                  = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.ADRS_2        ELSE CustomerAddress2 END,
			CustomerCity                      = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.CITY          ELSE CustomerCity END,
			CustomerPostalCode                = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.ZIP_COD       ELSE CustomerPostalCode END,
			CustomerStateCode                 = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.STATE         ELSE CustomerStateCode END,
			CustomerCountryCode               = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.CNTRY         ELSE CustomerCountryCode END,
			CustomerEmail                     = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.EMAIL_ADRS_1  ELSE CustomerEmail END,
			CustomerPhoneNumber               = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' THEN t.PHONE_1       ELSE CustomerPhoneNumber END,
			CustomerCompany                   = CASE WHEN @CustNo IS NOT NULL AND @CustNo != '' AND @NameType = 'B' THEN t.NAM ELSE CustomerCompany END
		FROM bLoyalCarts bc
		LEFT JOIN AR_CUST t ON t.CUST_NO = @CustNo AND @CustNo IS NOT NULL AND @CustNo != ''
		WHERE bc.CartUid = @CartUid;
	END
 
	IF EXISTS (SELECT 1 FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID)
		UPDATE PS_DOC_HDR_EXT SET USER_BLOYAL_CARTUID = @CartUid WHERE DOC_ID_EXT = @DocID;
	ELSE
		INSERT INTO PS_DOC_HDR_EXT (DOC_ID_EXT, USER_BLOYAL_CARTUID) VALUES (@DocID, @CartUid);
 
	IF (@IsCalculatedCart IS NULL OR @IsCalculatedCart = 0)
		EXEC bLoyalSetCounterpointTicketTobLoyalCart @DocID, @CartUid, @DeviceCode, @StoreCode;
	ELSE
		EXEC bLoyalSetCalculatedCartToCounterpoint @DocID, @CartUid, @DeviceCode, @StoreCode;
 
	UPDATE bLoyalCarts
	SET CounterpointTicketTotal = COALESCE((SELECT SAL_TOT FROM VI_PS_DOC_HDR WHERE DOC_ID = @DocID), 0)
	WHERE CartUid = @CartUid;
 
END
GO";

    /// <summary>
    /// Removes a stale cart for the ticket's device and store. A cart is deleted, together with its
    /// lines, discounts and bLoyalCartGiftAndLoyalty rows, only when IsCalculatedCart is 1 and the
    /// ticket carries no cart UID or a different one. A cart that is not calculated is kept. When
    /// no cart matches the device and store, rows whose CartUid is NULL are deleted from those
    /// tables instead. Running this first inside the commit transaction keeps bLoyalFindCustomer
    /// and bLoyalCalculateCart from acting on a deleted cart.
    /// </summary>
    private string DropAndCreatebLoyalCheckOrphanCartStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalOrphanCartCheck')
Begin
DROP PROCEDURE [dbo].[bLoyalOrphanCartCheck]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[bLoyalOrphanCartCheck]
@DocID		T_DOC_ID
AS

BEGIN
SET NOCOUNT ON;

	Declare @CartUid uniqueidentifier;
	Declare @CPCartUid uniqueidentifier;
	Declare @DeviceCode varchar(45);
	Declare @StoreCode varchar(45);
	Declare @IsCalculatedCart bit;

	set ansi_warnings on;
	SELECT @DeviceCode = STA_ID, @StoreCode = STR_ID FROM PS_DOC_HDR WHERE DOC_ID = @DocID;
	SET @CPCartUid = (SELECT USER_BLOYAL_CARTUID FROM PS_DOC_HDR_EXT WHERE DOC_ID_EXT = @DocID);

	SELECT TOP 1 @CartUid = CartUid, @IsCalculatedCart = IsCalculatedCart
	FROM bLoyalCarts WHERE DeviceCode = @DeviceCode AND StoreCode = @StoreCode;

	If (@IsCalculatedCart = 1 and (@CPCartUid is null or @CartUid != @CPCartUid))
	begin 
		Delete bLoyalCarts where CartUid = @CartUid;
		Delete bLoyalCartLines where CartUid = @CartUid;
		Delete bLoyalCartLineDiscounts where CartUid = @CartUid;
		Delete bLoyalCartGiftAndLoyalty where CartUid = @CartUid;
	end

	If (@CartUid is null)
	begin
		Delete bLoyalCarts where CartUid is null;
		Delete bLoyalCartLines where CartUid is null;
		Delete bLoyalCartLineDiscounts where CartUid is null;
		Delete bLoyalCartGiftAndLoyalty where CartUid is null;
	end
END
GO";

    /// <summary>
    /// Runs the cart steps for one document in a fixed order. Snippet lines are removed first and
    /// the bypass check follows, both outside the transaction. Their effects therefore stand even
    /// when a later step fails, and snippet removal happens even for bypassed tickets.
    /// bLoyalOrphanCartCheck must precede bLoyalFindCustomer and bLoyalCalculateCart. With
    /// XACT_ABORT on, a runtime error leaves the transaction unable to commit. The CATCH block
    /// rolls back any open transaction before inserting into bLoyalExceptions, so the log row is
    /// not undone, and then rethrows.
    /// </summary>
    private string DropAndCreatebLoyalBeforeCommitStoredProcedure = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyal_BEFORE_PS_TE_COMMIT_DOC')
Begin
DROP PROCEDURE [dbo].[bLoyal_BEFORE_PS_TE_COMMIT_DOC]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO



CREATE PROCEDURE [dbo].[bLoyal_BEFORE_PS_TE_COMMIT_DOC]
    @DocID      T_DOC_ID,
    @DocAction  T_FLG


AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;   -- VERY IMPORTANT

    EXEC dbo.bLoyalRemoveSnippetProductFromTicket @DocID;

    DECLARE @bypass BIT;
    EXEC @bypass = dbo.bLoyalCheckForBypass @DocID;

    IF(@bypass = 1)
        RETURN;

    BEGIN TRY

        BEGIN TRANSACTION;

        EXEC dbo.bLoyalOrphanCartCheck @DocID;

        EXEC dbo.bLoyalFindCustomer @DocID;

        EXEC dbo.bLoyalCalculateCart @DocID;

        COMMIT TRANSACTION;

    END TRY
    BEGIN CATCH

        IF @@TRANCOUNT > 0
            ROLLBACK TRANSACTION;

        INSERT INTO bLoyalExceptions
            (StoredProcedureName, ExceptionMessage)
        VALUES
            ('BeforeCommitDoc', LEFT(ERROR_MESSAGE(), 225));

        THROW;  -- rethrow so calling system knows it failed

    END CATCH
END
GO

";

    private string DropAndCreatebLoyalCheckForBypass = @"
GO

IF Exists(SELECT * FROM sys.objects WHERE type = 'P' AND name = 'bLoyalCheckForBypass')
Begin
DROP PROCEDURE [dbo].[bLoyalCheckForBypass]
End
GO

SET ANSI_NULLS ON
GO

SET QUOTED_IDENTIFIER ON
GO



CREATE PROCEDURE [dbo].[bLoyalCheckForBypass]
@DocID		T_DOC_ID
AS
BEGIN
SET NOCOUNT ON;
	set ansi_warnings on;

	Declare @IsbLoyalEnabled bit;
	set @IsbLoyalEnabled = (select top 1 IsbLoyalEnabled from bLoyalConfiguration);
	If (@IsbLoyalEnabled = 0)
		begin
			RETURN 1;
		end

	Declare @DOC_TYP varchar(1);
	Declare @TKT_TYP varchar(1);
	SELECT @DOC_TYP = DOC_TYP, @TKT_TYP = TKT_TYP FROM PS_DOC_HDR WHERE DOC_ID = @DocID;

	If (@DOC_TYP = 'O' or @DOC_TYP = 'T' or @DOC_TYP = 'L' or @TKT_TYP = 'A' or @TKT_TYP = 'I' or @TKT_TYP = 'O')
		begin
			RETURN 1;
		end

	RETURN 0;
END 
GO

";

    /// <summary>
    /// Adds loyalty columns to five extension tables: PS_DOC_HDR_EXT, PS_TKT_HIST_EXT,
    /// PS_ORD_HIST_EXT, PS_VOID_HIST_EXT and PS_LWY_HIST_EXT. Each points column (USED, ACCRUED,
    /// TOTAL, STARTING) is added as nullable int with default 0, or altered to int null when it
    /// already exists. USER_BLOYAL_CARTUID and the money currency columns are only added when
    /// missing. A nullable column added with a default leaves existing rows NULL; the 0 applies
    /// only to later inserts that omit the column. Procedures created later read
    /// USER_BLOYAL_CARTUID from PS_DOC_HDR_EXT, so this step has to come first.
    /// </summary>
    private string AlterHDRExtentionTableStoredProcedure = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_USED')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_PTS_USED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_USED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_ACCRUED')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_PTS_ACCRUED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_ACCRUED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_TOTAL')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_PTS_TOTAL int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_TOTAL int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_STARTING')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_PTS_STARTING int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_STARTING int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_CARTUID')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_CARTUID uniqueidentifier;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_USED')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_PTS_USED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_USED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_ACCRUED')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_PTS_ACCRUED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_ACCRUED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_TOTAL')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_PTS_TOTAL int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_TOTAL int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_STARTING')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_PTS_STARTING int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_STARTING int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_CARTUID')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_CARTUID uniqueidentifier;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_USED')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_PTS_USED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_USED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_ACCRUED')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_PTS_ACCRUED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_ACCRUED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_TOTAL')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_PTS_TOTAL int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_TOTAL int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_STARTING')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_PTS_STARTING int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_STARTING int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_CARTUID')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_CARTUID uniqueidentifier;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_USED')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_PTS_USED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_USED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_ACCRUED')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_PTS_ACCRUED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_ACCRUED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_TOTAL')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_PTS_TOTAL int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_TOTAL int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_STARTING')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_PTS_STARTING int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_STARTING int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_CARTUID')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_CARTUID uniqueidentifier;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_USED')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_PTS_USED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_USED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_ACCRUED')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_PTS_ACCRUED int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_ACCRUED int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_TOTAL')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_PTS_TOTAL int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_TOTAL int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_PTS_STARTING')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_PTS_STARTING int null default 0;
END
ELSE
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ALTER COLUMN USER_BLOYAL_LOY_PTS_STARTING int null;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_CARTUID')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_CARTUID uniqueidentifier;
END


IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_USED')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_CUR_USED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_ACCRUED')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_CUR_ACCRUED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_TOTAL')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_CUR_TOTAL money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_DOC_HDR_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_STARTING')
BEGIN
ALTER TABLE PS_DOC_HDR_EXT ADD USER_BLOYAL_LOY_CUR_STARTING money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_USED')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_CUR_USED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_ACCRUED')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_CUR_ACCRUED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_TOTAL')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_CUR_TOTAL money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_TKT_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_STARTING')
BEGIN
ALTER TABLE PS_TKT_HIST_EXT ADD USER_BLOYAL_LOY_CUR_STARTING money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_USED')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_CUR_USED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_ACCRUED')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_CUR_ACCRUED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_TOTAL')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_CUR_TOTAL money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_ORD_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_STARTING')
BEGIN
ALTER TABLE PS_ORD_HIST_EXT ADD USER_BLOYAL_LOY_CUR_STARTING money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_USED')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_CUR_USED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_ACCRUED')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_CUR_ACCRUED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_TOTAL')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_CUR_TOTAL money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_VOID_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_STARTING')
BEGIN
ALTER TABLE PS_VOID_HIST_EXT ADD USER_BLOYAL_LOY_CUR_STARTING money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_USED')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_CUR_USED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_ACCRUED')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_CUR_ACCRUED money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_TOTAL')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_CUR_TOTAL money null default 0;
END

IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'PS_LWY_HIST_EXT' AND COLUMN_NAME = 'USER_BLOYAL_LOY_CUR_STARTING')
BEGIN
ALTER TABLE PS_LWY_HIST_EXT ADD USER_BLOYAL_LOY_CUR_STARTING money null default 0;
END


GO";

        /// <summary>
        /// Adds IsLogging to bLoyalConfiguration only when it is absent. Because the column is not
        /// null with a default, existing rows receive 0. In Query this step runs directly after the
        /// configuration table is created, so the table exists when the ALTER executes.
        /// </summary>
        private string AddLoggingToConfigurationTableStoredProcedure = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'bLoyalConfiguration' AND COLUMN_NAME = 'IsLogging')
BEGIN
ALTER TABLE bLoyalConfiguration ADD IsLogging bit not null default 0;
END

GO";
    }
}
