-- The Load Builder's route lines: the pick lists and proposals on a route, with their sales orders
DROP VIEW IF EXISTS PMX_MEF_ROUTE_LINES_WITH_DETAILS
GO
CREATE VIEW PMX_MEF_ROUTE_LINES_WITH_DETAILS AS
SELECT PMX_ROLI.DocEntry AS RouteDocEntry,
    PMX_ROLI.LineNum AS RouteLineNum,
    Document.*
FROM PMX_ROLI
JOIN PMX_MEF_LOAD_BUILDER_DOCUMENTS AS Document ON Document.BaseType = PMX_ROLI.BaseType AND Document.BaseEntry = PMX_ROLI.BaseEntry
