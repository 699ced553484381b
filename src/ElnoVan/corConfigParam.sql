CREATE TABLE corConfigParam (Chave varchar(100) PRIMARY KEY, Valor varchar(1000));
