-- Open lines of open sales orders that have nothing left to deliver
DROP VIEW IF EXISTS PMX_MEF_SALES_ORDER_LINES_TO_CLOSE
GO
CREATE VIEW PMX_MEF_SALES_ORDER_LINES_TO_CLOSE AS
SELECT RDR1.DocEntry, RDR1.LineNum
FROM RDR1 JOIN ORDR ON ORDR.DocEntry = RDR1.DocEntry
WHERE ORDR.DocStatus = 'O' AND RDR1.LineStatus = 'O' AND RDR1.OpenQty = 0
