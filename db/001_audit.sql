-- 001 Audit: the tables its SQL uses (the plainest columns).
CREATE TABLE IF NOT EXISTS keysdata (keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, email VARCHAR(255), corporate_id BIGINT);
CREATE TABLE IF NOT EXISTS r_retail_users_keys (keys_id BIGINT, user_master_id BIGINT);
CREATE TABLE IF NOT EXISTS user_master (user_master_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, loginid VARCHAR(255));
CREATE TABLE IF NOT EXISTS quatefen_secure_sign_audit (quatefen_secure_sign_audit_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  loggedinuser VARCHAR(1024), owneridentity VARCHAR(1024), action VARCHAR(1024), agent VARCHAR(1024), recipients VARCHAR(1024),
  securedobject VARCHAR(1024), details VARCHAR(1024), oldvalue VARCHAR(1024), newvalue VARCHAR(1024), affectedidentity VARCHAR(1024), `datetime` DATETIME);
-- AuditLogV1Service: the portal audits (the columns of Audit_EF) and the support audits
CREATE TABLE IF NOT EXISTS quatefen_audits (quatefen_audits_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, user_master_id BIGINT,
  loggedinuser VARCHAR(1024), owneridentity VARCHAR(1024), action VARCHAR(1024), agent VARCHAR(1024), recipients VARCHAR(1024),
  securedobject VARCHAR(1024), details VARCHAR(1024), oldvalue VARCHAR(1024), newvalue VARCHAR(1024), affectedidentity VARCHAR(1024), `datetime` DATETIME);
CREATE TABLE IF NOT EXISTS quatefen_support_audits LIKE quatefen_audits;
