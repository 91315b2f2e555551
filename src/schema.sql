CREATE TABLE obtb_users (User_ID nvarchar(36), Login nvarchar(50), Password nvarchar(200), Salt nvarchar(50));
INSERT INTO obtb_users (User_ID, Login) VALUES ('00000000-0000-0000-0000-000000000000', 'Administrator');
CREATE TABLE obtb_security (SharedSecret nvarchar(200), Salt nvarchar(50));
CREATE TABLE obtb_globalconfiguration (RegKey nvarchar(100));
INSERT INTO obtb_globalconfiguration (RegKey) VALUES (NULL);
