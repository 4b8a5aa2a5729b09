-- The Load Builder's documents: the open pick lists and proposals, with their sales orders
DROP VIEW IF EXISTS PMX_MEF_LOAD_BUILDER_DOCUMENTS
GO
CREATE VIEW PMX_MEF_LOAD_BUILDER_DOCUMENTS AS
SELECT Doc.DocType AS BaseType,
    Doc.DocEntry AS BaseEntry,
    ORDR.DocDueDate AS DeliveryDate,
    ORDR.NumAtCard AS CustomerPO,
    OSLP.SlpName AS SalesPerson,
    OSHP.TrnspName AS ShippingType,
    ORDR.TrnspCode AS ShippingTypeCode,
    Doc.PickListType,
    SalesOrder.Quantity AS OrderedQtySalesOrder,
    Doc.Quantity AS OrderedQtyPicklistProposal,
    SalesOrder.Weight AS OrderedWeightSalesOrder,
    Doc.Weight AS OrderedWeightPicklistProposal,
    ORDR.TotalExpns AS TotalFreight,
    CASE WHEN SalesOrder.Weight > 0 THEN ORDR.TotalExpns * Doc.Weight / SalesOrder.Weight ELSE 0 END AS AllocatedFreight,
    ORDR.Confirmed AS Approved,
    ORDR.PickRmrk AS PickPackRemarks,
    OCRD.State1 AS State
FROM (SELECT 'PMX_PLPH' AS DocType, PMX_PLPH.DocEntry, PMX_PLPH.PickListType, PMX_PLPL.BaseEntry AS SalesOrderDocEntry,
        SUM(PMX_PLPL.Quantity) AS Quantity, SUM(PMX_PLPL.Quantity * IFNULL(OITM.SWeight1, 0)) AS Weight
    FROM PMX_PLPH JOIN PMX_PLPL ON PMX_PLPL.DocEntry = PMX_PLPH.DocEntry LEFT JOIN OITM ON OITM.ItemCode = PMX_PLPL.ItemCode
    WHERE PMX_PLPH.DocStatus <> 'C' AND PMX_PLPL.BaseType = 17
    GROUP BY PMX_PLPH.DocEntry, PMX_PLPH.PickListType, PMX_PLPL.BaseEntry
    UNION ALL
    SELECT 'PMX_PLHE', PMX_PLHE.DocEntry, PMX_PLHE.PickListType, PMX_PLPL.BaseEntry,
        SUM(PMX_PLLI.Quantity), SUM(PMX_PLLI.Quantity * IFNULL(OITM.SWeight1, 0))
    FROM PMX_PLHE JOIN PMX_PLLI ON PMX_PLLI.DocEntry = PMX_PLHE.DocEntry
        JOIN PMX_PLPL ON PMX_PLPL.DocEntry = PMX_PLLI.BaseEntry AND PMX_PLPL.LineNum = PMX_PLLI.BaseLine
        LEFT JOIN OITM ON OITM.ItemCode = PMX_PLPL.ItemCode
    WHERE PMX_PLHE.DocStatus <> 'C' AND PMX_PLPL.BaseType = 17
    GROUP BY PMX_PLHE.DocEntry, PMX_PLHE.PickListType, PMX_PLPL.BaseEntry) AS Doc
JOIN ORDR ON ORDR.DocEntry = Doc.SalesOrderDocEntry
LEFT JOIN (SELECT RDR1.DocEntry, SUM(RDR1.Quantity) AS Quantity, SUM(RDR1.Quantity * IFNULL(OITM.SWeight1, 0)) AS Weight
    FROM RDR1 LEFT JOIN OITM ON OITM.ItemCode = RDR1.ItemCode GROUP BY RDR1.DocEntry) AS SalesOrder ON SalesOrder.DocEntry = ORDR.DocEntry
LEFT JOIN OSHP ON OSHP.TrnspCode = ORDR.TrnspCode
LEFT JOIN OSLP ON OSLP.SlpCode = ORDR.SlpCode
LEFT JOIN OCRD ON OCRD.CardCode = ORDR.CardCode
