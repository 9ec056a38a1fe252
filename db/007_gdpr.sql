-- 007 GDPR, REST API sessions, 2FA, event tracking: the tables their SQL uses, with only the columns it uses.
-- keysdata, user_master, keyfiles, r_retail_users_keys and temporary_hold are shared with other parts: made if missing,
-- then given the columns used here (whichever file made them first).
CREATE TABLE IF NOT EXISTS keysdata (keys_id BIGINT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE keysdata ADD COLUMN IF NOT EXISTS email VARCHAR(255), ADD COLUMN IF NOT EXISTS corporate_id BIGINT,
  ADD COLUMN IF NOT EXISTS key_type INT, ADD COLUMN IF NOT EXISTS status VARCHAR(50), ADD COLUMN IF NOT EXISTS invites_sent INT,
  ADD COLUMN IF NOT EXISTS invited_by_keys_id BIGINT, ADD COLUMN IF NOT EXISTS created DATETIME, ADD COLUMN IF NOT EXISTS decryptionkey VARCHAR(255);
CREATE TABLE IF NOT EXISTS user_master (user_master_id BIGINT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE user_master ADD COLUMN IF NOT EXISTS loginid VARCHAR(255), ADD COLUMN IF NOT EXISTS name VARCHAR(255),
  ADD COLUMN IF NOT EXISTS phone1 VARCHAR(50), ADD COLUMN IF NOT EXISTS ip VARCHAR(64);
CREATE TABLE IF NOT EXISTS r_retail_users_keys (keys_id BIGINT);
ALTER TABLE r_retail_users_keys ADD COLUMN IF NOT EXISTS user_master_id BIGINT;
CREATE TABLE IF NOT EXISTS keyfiles (keyfiles_id BIGINT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE keyfiles ADD COLUMN IF NOT EXISTS email VARCHAR(255), ADD COLUMN IF NOT EXISTS relative_path VARCHAR(1024), ADD COLUMN IF NOT EXISTS data LONGBLOB;
CREATE TABLE IF NOT EXISTS temporary_hold (keys_id BIGINT);
ALTER TABLE temporary_hold ADD COLUMN IF NOT EXISTS temporary_reference VARCHAR(255);
CREATE TABLE IF NOT EXISTS api_session (api_session_id BIGINT AUTO_INCREMENT PRIMARY KEY, keyfiles_id BIGINT, data LONGTEXT,
  lic_details LONGTEXT, timeout VARCHAR(20), ipranges TEXT, expiry DATETIME, created DATETIME, modified DATETIME);
CREATE TABLE IF NOT EXISTS licensing_configuration (corporate_id BIGINT, keys_id BIGINT, configuration LONGTEXT);
CREATE TABLE IF NOT EXISTS gdpr_user_company_info (email VARCHAR(255), metadata LONGBLOB, modified DATETIME);
CREATE TABLE IF NOT EXISTS gdpr_groups (gdpr_group_id BIGINT AUTO_INCREMENT PRIMARY KEY, gdpr_group_name VARCHAR(255),
  gdpr_group_email_id VARCHAR(255), gdpr_corporate_user_id BIGINT);
CREATE TABLE IF NOT EXISTS gdpr_group_user (gdpr_group_id BIGINT, gdpr_user_email VARCHAR(255));
CREATE TABLE IF NOT EXISTS event_tracking (event_tracking_id BIGINT AUTO_INCREMENT PRIMARY KEY, event_name VARCHAR(64), event_date DATETIME,
  email VARCHAR(255), account_type INT, domain VARCHAR(255), invited_date DATETIME, invited_by_name VARCHAR(255), invited_by_email VARCHAR(255),
  status VARCHAR(50), name VARCHAR(255), phone VARCHAR(50), invite_url VARCHAR(1024), keybackup VARCHAR(64), invites_sent INT,
  ios VARCHAR(255), android VARCHAR(255), windowsmobile VARCHAR(255), outlook VARCHAR(255), mac VARCHAR(255), gwa VARCHAR(255),
  keys_id BIGINT, geodetails TEXT, ip_for_geo_details VARCHAR(64));
-- Mautic (the CRM's own tables, reached through the caller's connection): the columns the sync writes.
CREATE TABLE IF NOT EXISTS leads (id INT AUTO_INCREMENT PRIMARY KEY, is_published TINYINT, date_identified DATETIME, points INT,
  date_added DATETIME, date_modified DATETIME, firstname VARCHAR(255), lastname VARCHAR(255), email VARCHAR(255), phone VARCHAR(50),
  quatefen_invited_date DATETIME, quatefen_invited_by VARCHAR(255), quatefen_acceptance_date DATETIME, quatefen_domain VARCHAR(255),
  quatefen_ip_address VARCHAR(64), quatefen_invites_sent INT, quatefen_invite_url VARCHAR(1024));
CREATE TABLE IF NOT EXISTS lead_lists (id INT PRIMARY KEY, alias VARCHAR(255));
CREATE TABLE IF NOT EXISTS lead_lists_leads (leadlist_id INT, lead_id INT, date_added DATETIME, manually_removed TINYINT,
  manually_added TINYINT, PRIMARY KEY (leadlist_id, lead_id));
INSERT IGNORE INTO lead_lists (id, alias) VALUES (1, 'new-user'), (2, 'new-user-potential'), (3, 'new-user-corporate'),
  (4, 'live-user-corporate'), (5, 'live-user-individual');
