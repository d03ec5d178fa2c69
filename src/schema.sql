-- The server's tables, applied at every start. MariaDB with lower_case_table_names=1, database dbo.
CREATE TABLE IF NOT EXISTS SchemaInfo (Id INT PRIMARY KEY);
