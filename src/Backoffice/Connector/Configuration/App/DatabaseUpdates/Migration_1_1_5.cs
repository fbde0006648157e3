/*
 * Registers schema version 1.1.5 and supplies the SQL that records that version and replaces the
 * stored procedure bLoyalSetCounterpointTicketTobLoyalCart. The procedure copies one Counterpoint
 * ticket's lines, discounts and gift or loyalty payments into the bLoyal cart tables for one cart,
 * then flags that cart ready for calculation. The version properties and the values in the Insert
 * describe the same bLoyalMigrations row, so they must change together.
 */
namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    public class Migration_1_1_5 : Migration
    {
        /// <summary>
        /// Together with Minor and Revision this gives 1.1.5, the same triple the Insert writes
        /// into bLoyalMigrations.
        /// </summary>
        public override int Major => 1;
        public override int Minor => 1;
        public override int Revision => 5;

        /// <summary>
        /// The Insert has no trailing line break, but the procedure text starts with one, so the
        /// first GO lands on its own line. GO is a client-side batch separator, not T-SQL. It ends
        /// the Insert's batch so that CREATE PROCEDURE can open a batch of its own, as SQL Server
        /// requires.
        /// </summary>
        public override string Query =>
            "Insert bLoyalMigrations (Major, Minor, Revision) Values (1, 1, 5);" +
            DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure;

        /// <summary>
        /// Cart lines are deleted and rebuilt from PS_DOC_LIN. When a promotional or special price
        /// group ('P' or 'S') applies and REG_PRC exceeds PRC, the line keeps REG_PRC and the gap
        /// becomes a separate line discount. For example, REG_PRC 10, PRC 8 and QTY_SOLD 3 give
        /// Price 10 and a discount of 6 under the group code. Override lines count as 'Specified'
        /// unless their reason code equals the configured bLoyal one. Discount rows with bLoyal's
        /// own codes survive, and all others are replaced. Gift and loyalty rows with no matching
        /// ticket payment, other than new gift cards, are soft-deleted.
        /// </summary>
        private string DropAndCreatebLoyalSetCounterpointTicketTobLoyalCartStoredProcedure = @"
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
    INSERT INTO bLoyalCartLines (CartUid, ProductCode, ProductName, Quantity, Weight, Price, PriceSource, ExternalId, ProductDimension1, ProductDimension2, ProductDimension3, QtyUnit)
    SELECT @CartUid, l.ITEM_NO, l.DESCR, l.QTY_SOLD, l.UNIT_WEIGHT,
           CASE WHEN pg.PRC_GRP_COD IS NOT NULL AND l.REG_PRC > l.PRC
                THEN l.REG_PRC ELSE l.PRC END,
           CASE WHEN ISNULL(l.HAS_PRC_OVRD, 'N') = 'Y'
                     AND (@bLoyalReasonCode IS NULL OR @bLoyalReasonCode = ''
                          OR ISNULL(l.PRC_OVRD_REAS, '') <> @bLoyalReasonCode)
                THEN 'Specified' ELSE 'Base' END,
           l.LIN_SEQ_NO, l.DIM_1_UPR, l.DIM_2_UPR, l.DIM_3_UPR, l.QTY_UNIT
    FROM PS_DOC_LIN l
    OUTER APPLY (SELECT TOP 1 p.PRC_GRP_COD
                 FROM PS_DOC_LIN_PRICE p
                 WHERE p.DOC_ID = l.DOC_ID AND p.LIN_SEQ_NO = l.LIN_SEQ_NO
                   AND p.PRC_GRP_TYP IN ('P', 'S')
                 ORDER BY p.PRC_SEQ_NO) pg
    WHERE l.DOC_ID = @DocID
    ORDER BY l.LIN_SEQ_NO;

    DELETE FROM bLoyalCartLineDiscounts
    WHERE CartUid = @CartUid
      AND CounterpointDiscountCode != @bLoyalLineDiscountCode
      AND CounterpointDiscountCode != @bLoyalOrderDiscountCode;

    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 0, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NOT NULL AND d.APPLY_TO = 'L'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode;

    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 1, d.DISC_AMT, d.DISC_PCT, d.DISC_ID, d.LIN_SEQ_NO, d.DISC_SEQ_NO, c.DISC_COD
    FROM PS_DOC_DISC d JOIN PS_DISC_COD c ON d.DISC_ID = c.DISC_ID
    WHERE d.DOC_ID = @DocID AND d.LIN_SEQ_NO IS NULL AND d.APPLY_TO = 'H'
      AND c.DISC_COD != @bLoyalLineDiscountCode AND c.DISC_COD != @bLoyalOrderDiscountCode;

    -- Counterpoint promotional / special pricing, expressed as a line discount off REG_PRC.
    -- DiscountSequenceNumber stays NULL so the write-back can never turn it into a PS_DOC_DISC row.
    INSERT INTO bLoyalCartLineDiscounts (CartUid, IsOrderDiscount, Discount, DiscountPercent, CounterpointDiscountId, LineExternalId, DiscountSequenceNumber, CounterpointDiscountCode)
    SELECT @CartUid, 0, (l.REG_PRC - l.PRC) * l.QTY_SOLD, NULL, NULL, l.LIN_SEQ_NO, NULL, pg.PRC_GRP_COD
    FROM PS_DOC_LIN l
    CROSS APPLY (SELECT TOP 1 p.PRC_GRP_COD
                 FROM PS_DOC_LIN_PRICE p
                 WHERE p.DOC_ID = l.DOC_ID AND p.LIN_SEQ_NO = l.LIN_SEQ_NO
                   AND p.PRC_GRP_TYP IN ('P', 'S')
                 ORDER BY p.PRC_SEQ_NO) pg
    WHERE l.DOC_ID = @DocID
      AND l.REG_PRC IS NOT NULL AND l.PRC IS NOT NULL
      AND l.REG_PRC > l.PRC
      AND l.QTY_SOLD <> 0
      AND pg.PRC_GRP_COD != @bLoyalLineDiscountCode
      AND pg.PRC_GRP_COD != @bLoyalOrderDiscountCode;

    DELETE PS_DOC_DISC WHERE APPLY_TO = 'H' AND DOC_ID = @DocID AND LIN_SEQ_NO IS NOT NULL;

    UPDATE bLoyalCartGiftAndLoyalty SET IsDeleted = 1
    WHERE CartUid = @CartUid AND IsNewGiftCard = 0
      AND (TenderCode = @GiftCardTendercode OR TenderCode = @LoyaltyTenderCode)
      AND NOT EXISTS (SELECT 1 FROM PS_DOC_PMT p WHERE p.PMT_SEQ_NO = bLoyalCartGiftAndLoyalty.PaymentSequenceNumber AND p.PAY_COD = TenderCode AND p.DOC_ID = @DocID);

    UPDATE bLoyalCarts SET IsReadyForCalc = 1 WHERE CartUid = @CartUid;
END
GO
";
    }
}
