-- Seed of the SQL Server stand-in: a small MAF production table and the views read by the connector.
CREATE TABLE Production (NumPalox INTEGER, NumLot TEXT, Apporteur TEXT, Espece TEXT, Categorie TEXT, Masse REAL, Sortie TEXT);
INSERT INTO Production VALUES
 (499998, 'P-0410', 'Verger des Aulnes', 'Gala', '75-80', 302.5, '2026-09-01T08:10:00'),
 (499998, 'P-0410', 'Verger des Aulnes', 'Gala', '80-85', 118.0, '2026-09-01T08:12:00'),
 (500000, 'P-0411', 'Verger des Aulnes', 'Gala', '70-75', 250.0, '2026-09-02T09:00:00'),
 (500000, 'P-0411', 'Verger des Aulnes', 'Gala', '75-80', 180.5, '2026-09-02T09:03:00'),
 (500001, 'P-0412', 'EARL Roussel', 'Golden', '80-85', 320.0, '2026-09-02T10:00:00'),
 (500001, 'P-0412', 'EARL Roussel', 'Golden', '85-90', 96.25, '2026-09-02T10:02:00'),
 (500002, 'P-0413', 'EARL Roussel', 'Golden', '75-80', 210.0, '2026-09-03T07:45:00'),
 (500002, 'P-0414', 'EARL Roussel', 'Golden', '80-85', 64.0, '2026-09-03T07:47:00'),
 (500250, 'P-0415', 'Domaine Berthet', 'Pink Lady', '70-75', 275.0, '2026-09-04T14:20:00'),
 (500250, 'P-0415', 'Domaine Berthet', 'Pink Lady', '75-80', 140.0, '2026-09-04T14:21:00');
CREATE VIEW VueCalibres AS SELECT NumPalox AS CodePalox, Categorie AS Calibre FROM Production;
CREATE VIEW VueExportPalox AS SELECT NumPalox AS CodePalox, NumLot AS LotPreca, Apporteur AS Producteur, Espece AS Variete, Categorie AS Calibre, Masse AS Poids, Sortie AS DateSortie FROM Production;
