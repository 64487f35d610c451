-- Tabelas do ERP no seu formato mais simples, como o DeOlhoNoImposto_dwl as lê, com dados de exemplo.
DROP TABLE IF EXISTS Param_Geral, Mercadoria;

-- ValorParam guarda um caractere de tipo antes do valor (o código lê a partir do segundo).
CREATE TABLE Param_Geral (NomeParametro varchar(100) PRIMARY KEY, ValorParam varchar(255));
INSERT INTO Param_Geral VALUES
    ('ESTABELECIMENTO.estado', 'CSP'),
    ('ESTABELECIMENTO.CNPJ', 'C12.345.678/0001-95');

CREATE TABLE Mercadoria (id_merc int PRIMARY KEY, clas_fisc varchar(10), clas_fisc_ex varchar(3),
    descricao varchar(120), venda numeric(12,2), sigla_unidade varchar(6));
INSERT INTO Mercadoria VALUES
    (1, '22021000', NULL, 'REFRIGERANTE COLA 350ML', 4.50, 'LT'),
    (2, '22021000', NULL, 'REFRIGERANTE GUARANA 2L', 9.99, 'UN'),
    (3, '04012010', NULL, 'LEITE UHT INTEGRAL 1L', 5.49, NULL),
    (4, '21069090', '01', 'SUPLEMENTO PROTEICO 900G', 89.90, 'UN'),
    (5, '19059090', '', 'PAO DE FORMA 500G', 8.75, 'PC'),
    (6, NULL, NULL, 'SACOLA PLASTICA', 0.10, 'UN'),
    (7, '85167100', NULL, 'CAFETEIRA ELETRICA', 129.00, 'UN');
