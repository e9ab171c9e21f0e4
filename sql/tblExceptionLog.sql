-- The table ReportPublisherDatabase writes each report into (PostgreSQL).
CREATE TABLE tblExceptionLog (
	DateCreated timestamp NOT NULL,
	AppID integer NOT NULL,
	ErrorReport text NOT NULL
);
