-- Stand-in for the mail server's schema: only the tables that dbrepair clears, one column each.
create table Domains (Name varchar(255));
create table ADomains (Name varchar(255));
create table Alerts (Message varchar(255));
create table BOUNCES (Id integer);
create table FAILURES (Id integer);
create table INJECTED (Id integer);
create table PROCESSED (Id integer);
create table RECEIVED (Id integer);
create table TRACKING (Id integer);
