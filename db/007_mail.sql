-- 007 mail: templates of the notification mails (user_master_id -1 = the default, else a corporate's own variation)
-- and the hybrid (on-site) configuration of a corporate that KMailManager reads.
CREATE TABLE IF NOT EXISTS mail_templates (
  template_id INT NOT NULL,
  user_master_id BIGINT NOT NULL DEFAULT -1,
  subject VARCHAR(255) NOT NULL DEFAULT '',
  template MEDIUMTEXT,
  PRIMARY KEY (template_id, user_master_id)
);
CREATE TABLE IF NOT EXISTS onsite_configuration (
  user_master_id BIGINT NOT NULL PRIMARY KEY,
  hybrid_point_url VARCHAR(255),
  manager_url VARCHAR(255)
);
