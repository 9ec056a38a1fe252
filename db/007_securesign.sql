-- 007 SecureSign, RMS and DRM: the tables their SQL uses, with only the columns it uses.
-- keysdata (email, corporate_id) and user_master (user_master_id, loginid) come from 007_gdpr.sql.
CREATE TABLE IF NOT EXISTS dds_documents (dds_documents_id BIGINT AUTO_INCREMENT PRIMARY KEY, email VARCHAR(255), docRefId VARCHAR(255),
  metadata LONGBLOB, hassigned VARCHAR(10), created DATETIME, modified DATETIME);
CREATE TABLE IF NOT EXISTS securesign_transactions (securesign_transactions_id BIGINT AUTO_INCREMENT PRIMARY KEY, email VARCHAR(255),
  action VARCHAR(64), action_date DATETIME, machine_ip VARCHAR(64), machine_name VARCHAR(255), details LONGTEXT, corporate_id BIGINT);
CREATE TABLE IF NOT EXISTS user_notification (user_notification_id BIGINT AUTO_INCREMENT PRIMARY KEY, ephemeral_id VARCHAR(255),
  email_id VARCHAR(255), created_date DATETIME, modified_date DATETIME);
CREATE TABLE IF NOT EXISTS corporate_configurations (corporate_configurations_id BIGINT AUTO_INCREMENT PRIMARY KEY, user_master_id BIGINT,
  classification LONGTEXT);
CREATE TABLE IF NOT EXISTS rms (rms_id BIGINT AUTO_INCREMENT PRIMARY KEY, requestid VARCHAR(64), gxkid VARCHAR(255), sender VARCHAR(255),
  xmldata LONGTEXT, creation_date DATETIME, modification_date DATETIME);
