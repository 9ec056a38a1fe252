-- 007 LockChat: the tables LockChatFunctions, LockChatObjectBuilder, LockChatTask and LockChatCorporateHandler use
CREATE TABLE IF NOT EXISTS push_notification_device_keys (
  push_notification_device_keys_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  device_key VARCHAR(512), email_id VARCHAR(255), created_on DATETIME, updated_on DATETIME,
  last_status_error TEXT, device_type INT, is_deleted TINYINT DEFAULT 0);
CREATE TABLE IF NOT EXISTS authenticate_failures (
  authenticate_failures_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  loginid VARCHAR(255), failure_count INT, next_retry_time DATETIME, last_login_attempt_time DATETIME);
CREATE TABLE IF NOT EXISTS reports (
  reports_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  reported_by VARCHAR(255), reported_on DATETIME, chat_reported VARCHAR(255), reported_id VARCHAR(255),
  device_ip VARCHAR(64), device_resource VARCHAR(255), messages LONGTEXT);
CREATE TABLE IF NOT EXISTS offline_lc (
  offline_lc_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  jid_to VARCHAR(255), jid_from VARCHAR(255), creation_date DATETIME DEFAULT CURRENT_TIMESTAMP, message_size INT,
  stanza LONGTEXT, session_id VARCHAR(255), message_id VARCHAR(255) UNIQUE, modified_on DATETIME,
  ghost_id BIGINT, alert_sent TINYINT DEFAULT 0, movement_date DATETIME);
CREATE TABLE IF NOT EXISTS recorded_messages (
  recorded_message_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  message_id VARCHAR(255), msg_from VARCHAR(255), msg_to VARCHAR(255), message LONGBLOB,
  created DATETIME, is_group_message TINYINT DEFAULT 0);
CREATE TABLE IF NOT EXISTS recorded_messages_group_members (
  recorded_messages_group_members_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  recorded_message_id BIGINT, member_email VARCHAR(255));
CREATE TABLE IF NOT EXISTS recorded_messages_actions (
  recorded_messages_actions_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  recorded_message_id BIGINT, action_type INT, action_data VARCHAR(255));
CREATE TABLE IF NOT EXISTS review_recorded_messages (
  review_recorded_messages_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  recorded_message_id BIGINT, msg_from VARCHAR(255), msg_to VARCHAR(255), message LONGBLOB, attachment LONGBLOB,
  created DATETIME, review_id VARCHAR(255), session_id VARCHAR(255), is_group TINYINT, valid_till DATETIME);
CREATE TABLE IF NOT EXISTS review_contact (
  review_contact_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  review_id VARCHAR(255), session_id VARCHAR(255), contact_name VARCHAR(255), contact_id VARCHAR(255),
  last_message_date DATETIME, last_message LONGBLOB, last_message_sender VARCHAR(255), is_group TINYINT(1),
  valid_till DATETIME);
CREATE TABLE IF NOT EXISTS lockchat_tasks (
  lc_task_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  task_type INT, owner VARCHAR(255), device VARCHAR(255), public_ip VARCHAR(64), task_data LONGTEXT,
  created_on DATETIME, status INT, status_modified_on DATETIME, failed_count SMALLINT, additional_data TEXT,
  email_sent TINYINT);
CREATE TABLE IF NOT EXISTS quatefen_settings (
  quatefen_settings_id BIGINT AUTO_INCREMENT PRIMARY KEY,
  settings_key VARCHAR(255), settings_value LONGTEXT, user_master_id BIGINT, created DATETIME, modified DATETIME);
