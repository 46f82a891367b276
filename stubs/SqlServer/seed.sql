-- Seed of the SQL Server stand-in's SQLite database, run when the database file is new.
-- procedures holds the SQL that EXEC runs for each stored procedure's name (without dbo.).
CREATE TABLE procedures (name TEXT PRIMARY KEY, body TEXT NOT NULL);

CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT);
INSERT INTO settings VALUES ('IBUSINESS_VERSION', '3.2.0');

CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, city TEXT, balance TEXT);
INSERT INTO customers VALUES (1, 'Alfa Sp. z o.o.', 'Gdansk', '1200.50');
INSERT INTO customers VALUES (2, 'Beta S.A.', 'Krakow', '0.00');
INSERT INTO customers VALUES (3, 'Gamma', 'Gdansk', NULL);
INSERT INTO customers VALUES (4, 'Delta i Syn', 'Poznan', '-15.75');

INSERT INTO procedures VALUES ('isl_GetiBusinessVersionClient',
  'SELECT value AS IBUSINESS_CONFIGURATION FROM settings WHERE name = ''IBUSINESS_VERSION''');

-- The business operation: the customers of the city given as @OperationData, in an element
-- named after @OperationName.
INSERT INTO procedures VALUES ('sl_BusinessOperation',
  'SELECT ''<'' || @OperationName || '' city="'' || @OperationData || ''">''
       || coalesce(group_concat(''<Customer id="'' || id || ''">'' || name || ''</Customer>'', ''''), '''')
       || ''</'' || @OperationName || ''>'' AS XMLOutput
     FROM customers WHERE city = @OperationData');
