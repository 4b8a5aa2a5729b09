-- The Load Builder's open routes
DROP VIEW IF EXISTS PMX_MEF_OPEN_ROUTES
GO
CREATE VIEW PMX_MEF_OPEN_ROUTES AS
SELECT DocEntry, RouteDate, Description, NrOfLogUnits, ContainerStatus
FROM PMX_ROHE
WHERE DocStatus = 'O'
