-- A workspace's tables, with the columns LocalServer reads; a backup copy is also an offline mirror.
CREATE TABLE company (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT, email TEXT);
CREATE TABLE vendors (id INTEGER PRIMARY KEY, name TEXT, email TEXT);
CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT, price REAL);
CREATE TABLE accounts (id INTEGER PRIMARY KEY, code TEXT, name TEXT, type TEXT);
CREATE TABLE invoices (id INTEGER PRIMARY KEY, customer_id INTEGER, number TEXT, issue_date TEXT, total REAL, paid REAL DEFAULT 0, status TEXT);
CREATE TABLE invoice_lines (id INTEGER PRIMARY KEY, invoice_id INTEGER, description TEXT, qty REAL, price REAL);
CREATE TABLE bills (id INTEGER PRIMARY KEY, vendor_id INTEGER, number TEXT, issue_date TEXT, total REAL, paid REAL DEFAULT 0, status TEXT);
CREATE TABLE quotes (id INTEGER PRIMARY KEY, customer_id INTEGER, number TEXT, issue_date TEXT, total REAL, status TEXT);
CREATE TABLE payments_ar (id INTEGER PRIMARY KEY, customer_id INTEGER, date TEXT, amount REAL);
CREATE TABLE payments_ap (id INTEGER PRIMARY KEY, vendor_id INTEGER, date TEXT, amount REAL);
CREATE TABLE journals (id INTEGER PRIMARY KEY, date TEXT, memo TEXT);
CREATE TABLE projects (id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE bank_accounts (id INTEGER PRIMARY KEY, name TEXT, balance REAL);
