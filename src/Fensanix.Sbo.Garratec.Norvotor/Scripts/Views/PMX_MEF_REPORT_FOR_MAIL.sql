-- The pick list robot's report: each open sales order line with each open proposal line on it
DROP VIEW IF EXISTS PMX_MEF_REPORT_FOR_MAIL
GO
CREATE VIEW PMX_MEF_REPORT_FOR_MAIL AS
SELECT ORDR.DocEntry AS SalesOrderDocEntry,
    RDR1.LineNum AS SalesOrderLineNum,
    ORDR.DocNum AS "Sales Order #",
    ORDR.CardName AS "Customer Name",
    RDR1.ItemCode AS "Item #",
    Proposal.DocEntry AS ProposalDocEntry,
    (SELECT MAX(PMX_PLHE.DocEntry) FROM PMX_PLHE JOIN PMX_PLLI ON PMX_PLLI.DocEntry = PMX_PLHE.DocEntry
        WHERE PMX_PLHE.DocStatus <> 'C' AND PMX_PLLI.BaseEntry = Proposal.DocEntry) AS PickListDocEntry,
    Proposal.Quantity AS Quantity,
    '' AS "NEW PLP #",
    '' AS "Related Open PL #",
    NULL AS "Qty Before",
    NULL AS "Qty After"
FROM ORDR
JOIN RDR1 ON RDR1.DocEntry = ORDR.DocEntry
LEFT JOIN (SELECT PMX_PLPL.DocEntry, PMX_PLPL.BaseEntry, PMX_PLPL.BaseLine, PMX_PLPL.Quantity
    FROM PMX_PLPL JOIN PMX_PLPH ON PMX_PLPH.DocEntry = PMX_PLPL.DocEntry
    WHERE PMX_PLPH.DocStatus <> 'C' AND PMX_PLPL.BaseType = 17) AS Proposal
    ON Proposal.BaseEntry = RDR1.DocEntry AND Proposal.BaseLine = RDR1.LineNum
WHERE ORDR.DocStatus = 'O' AND RDR1.LineStatus = 'O'
