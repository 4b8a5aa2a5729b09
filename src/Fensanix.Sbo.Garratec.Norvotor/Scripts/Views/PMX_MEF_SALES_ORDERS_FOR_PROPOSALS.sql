-- Open sales orders with open lines, for the pick list robot's proposals
DROP VIEW IF EXISTS PMX_MEF_SALES_ORDERS_FOR_PROPOSALS
GO
CREATE VIEW PMX_MEF_SALES_ORDERS_FOR_PROPOSALS AS
SELECT ORDR.DocEntry AS SalesOrderDocEntry,
    ORDR.DocDueDate AS SalesOrderDocDueDate,
    (SELECT MAX(PMX_PLPH.DocEntry) FROM PMX_PLPH JOIN PMX_PLPL ON PMX_PLPL.DocEntry = PMX_PLPH.DocEntry
        WHERE PMX_PLPH.DocStatus <> 'C' AND PMX_PLPL.BaseType = 17 AND PMX_PLPL.BaseEntry = ORDR.DocEntry) AS ProposalDocEntry,
    (SELECT MAX(PMX_PLHE.DocEntry) FROM PMX_PLHE JOIN PMX_PLLI ON PMX_PLLI.DocEntry = PMX_PLHE.DocEntry
        JOIN PMX_PLPL ON PMX_PLPL.DocEntry = PMX_PLLI.BaseEntry AND PMX_PLPL.LineNum = PMX_PLLI.BaseLine
        WHERE PMX_PLHE.DocStatus <> 'C' AND PMX_PLPL.BaseType = 17 AND PMX_PLPL.BaseEntry = ORDR.DocEntry) AS PickListDocEntry
FROM ORDR
WHERE ORDR.DocStatus = 'O'
    AND EXISTS (SELECT 1 FROM RDR1 WHERE RDR1.DocEntry = ORDR.DocEntry AND RDR1.LineStatus = 'O')
