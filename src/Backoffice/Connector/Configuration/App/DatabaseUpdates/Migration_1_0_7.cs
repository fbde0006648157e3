/*
 * Describes schema version 1.0.7, whose Query records the version and then replaces the stored
 * procedure bLoyal_AFTER_PS_TE_COMMIT_DOC. For one document ID, the procedure reads the header and
 * checks that the station and the bLoyal configuration are enabled. It then finds and locks the
 * matching bLoyal cart. Depending on document type, it copies cart data into transaction tables,
 * strips snippet-product lines from the document, or deletes the cart. Its writes share one
 * transaction, which it opens only when the caller has none, and errors are logged to
 * bLoyalExceptions instead of being raised.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_0_7 : Migration
    {
        /// <summary>
        /// The values match Major, Minor and Revision below, and Query puts this insert ahead of
        /// the procedure script.
        /// </summary>
        private string MigrationQuery = "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 0, 7);";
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

        public override int Major
        {
            get { return 1; }
        }

        public override int Minor
        {
            get { return 0; }
        }

        public override int Revision
        {
            get { return 7; }
        }

        public override string Query
        {
            // A document with type T, ticket type T, DEP_ONLY_TKT 'N' and a found cart gets one
            // bLoyalTransactions row. Every bLoyalCartGiftAndLoyalty row of the cart is copied
            // with Created set to the ticket date, the key of the 1.0.6 clustered index. For type
            // R, child rows of snippet-product lines are deleted before PS_DOC_LIN, because each
            // child delete finds its line numbers through PS_DOC_LIN. With no snippet line, it
            // commits any transaction it opened and returns. Cart tables are cleared for types V,
            // T, H, Q, O and L.
            get { return MigrationQuery + DropAndCreatebLoyalAfterCommitStoredProcedure; }
        }
    }
}
