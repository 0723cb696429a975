-- Channel database schema (MariaDB), the current one: what DatabaseHelper.CheckForRequiredUpdates
-- adds is already here. Jet names a column that two joined tables share "alias.column", so
-- Channel.GetAllChannels reads c.id, c.service_id and d.service_id: virtual columns give those names.

CREATE TABLE hcwBoards (
  id SMALLINT NOT NULL PRIMARY KEY,
  friendly_name VARCHAR(255) NOT NULL DEFAULT '',
  description VARCHAR(255) NOT NULL DEFAULT '',
  model_no INT NOT NULL DEFAULT 0,
  serial_no INT NOT NULL DEFAULT 0,
  present_flag TINYINT UNSIGNED NOT NULL DEFAULT 1,
  removable_flag TINYINT UNSIGNED NOT NULL DEFAULT 0,
  wizard_shown_flag TINYINT UNSIGNED NULL
);

CREATE TABLE hcwDevices (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  board_id INT NOT NULL,
  friendly_name VARCHAR(255) NOT NULL DEFAULT '',
  device_type VARCHAR(50) NOT NULL DEFAULT '',
  logical_device_no INT NOT NULL DEFAULT 0,
  source_name VARCHAR(255) NOT NULL DEFAULT '',
  enabled_flag TINYINT UNSIGNED NOT NULL DEFAULT 1
);

CREATE TABLE hcwDeviceSources (
  id INT NOT NULL PRIMARY KEY,
  diseqc INT NOT NULL DEFAULT 0
);

CREATE TABLE hcwSatelliteSources (
  id SMALLINT NOT NULL PRIMARY KEY,
  friendly_name VARCHAR(255) NOT NULL DEFAULT '',
  device_source_id INT NOT NULL,
  low_osc INT NOT NULL DEFAULT 0,
  high_osc INT NOT NULL DEFAULT 0,
  lnb_switch INT NOT NULL DEFAULT 0,
  satellite VARCHAR(255) NOT NULL DEFAULT '',
  active_source BOOL NOT NULL DEFAULT TRUE,
  enabled_flag BOOL NOT NULL DEFAULT TRUE
);

CREATE TABLE hcwBoardChannels (
  board_id INT NOT NULL,
  channel_id INT NOT NULL
);

CREATE TABLE privitiaServices (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  source_friendly_name VARCHAR(255) NOT NULL DEFAULT '',
  service_type VARCHAR(50) NOT NULL DEFAULT '',
  freq_actual DOUBLE NOT NULL DEFAULT 0,
  freq_nominal DOUBLE NOT NULL DEFAULT 0,
  country INT NOT NULL DEFAULT 0,
  channel SMALLINT NOT NULL DEFAULT 0,
  auxiliary_data VARCHAR(255) NULL,
  last_used DATETIME NULL
);

CREATE TABLE privitiaChannels (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  service_id INT NOT NULL,
  preferred_name VARCHAR(255) NOT NULL DEFAULT '',
  preferred_number INT NOT NULL DEFAULT 0,
  description VARCHAR(255) NULL,
  channel_type VARCHAR(50) NULL,
  epg_source VARCHAR(200) NULL,
  last_used DATETIME NULL,
  `c.id` INT GENERATED ALWAYS AS (id) VIRTUAL,
  `c.service_id` INT GENERATED ALWAYS AS (service_id) VIRTUAL
);

CREATE TABLE privitiaServiceDigital (
  parent_id INT NOT NULL,
  service_id INT NOT NULL DEFAULT 0,
  transport_id INT NOT NULL DEFAULT 0,
  orig_network_id INT NOT NULL DEFAULT 0,
  satellite_source_id INT NOT NULL DEFAULT 0,
  spectral_inversion VARCHAR(10) NOT NULL DEFAULT '0',
  provider VARCHAR(255) NULL,
  symbol_rate INT NOT NULL DEFAULT 0,
  signal_polarization TINYINT UNSIGNED NOT NULL DEFAULT 0,
  fec SMALLINT NOT NULL DEFAULT 0,
  modulation SMALLINT NOT NULL DEFAULT 0,
  roll_off INT NOT NULL DEFAULT 0,
  pilot INT NOT NULL DEFAULT 0,
  last_used DATETIME NULL,
  `d.service_id` INT GENERATED ALWAYS AS (service_id) VIRTUAL
);

CREATE TABLE privitiaServiceAnalogue (
  id INT NOT NULL PRIMARY KEY,
  parent_id INT NOT NULL,
  broadcast_source SMALLINT NOT NULL DEFAULT 0,
  video_format SMALLINT NOT NULL DEFAULT 0,
  tuner_format SMALLINT NOT NULL DEFAULT 0,
  use_blaster SMALLINT NULL,
  audio_input SMALLINT NULL,
  last_used DATETIME NULL
);

CREATE TABLE privitiaServicePids (
  parent_id INT NOT NULL,
  pid INT NOT NULL,
  stream_type INT NOT NULL
);

CREATE TABLE privitiaSuites (
  id INT NOT NULL PRIMARY KEY,
  name VARCHAR(255) NOT NULL,
  last_channel_number INT NOT NULL DEFAULT 0,
  description VARCHAR(255) NULL
);

CREATE TABLE privitiaSuiteSet (
  suite_id INT NOT NULL,
  channel_id INT NOT NULL,
  enabled_flag BOOL NOT NULL DEFAULT TRUE
);

CREATE TABLE privitiaBoardChannels (
  board_id INT NOT NULL,
  channel_id INT NOT NULL
);

CREATE TABLE privitiaScheduledRecording (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CHANNEL INT NOT NULL DEFAULT 0,
  RECORDING_NAME VARCHAR(1024) NOT NULL DEFAULT '',
  STATUS INT NOT NULL DEFAULT 0,
  REASON VARCHAR(1024) NOT NULL DEFAULT '',
  PRE_PADDING INT NOT NULL DEFAULT 0,
  POST_PADDING INT NOT NULL DEFAULT 0,
  START_TIME DATETIME NOT NULL,
  END_TIME DATETIME NOT NULL,
  CONVERSION VARCHAR(255) NOT NULL DEFAULT '',
  RECURRENCE_PARENT_ID INT NOT NULL DEFAULT 0,
  QUALITY INT NOT NULL DEFAULT 0,
  AT_COMPLETION INT NOT NULL DEFAULT 0
);

CREATE TABLE privitiaRecurringRecording (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CHANNEL INT NOT NULL DEFAULT 0,
  RECORDING_NAME VARCHAR(1024) NOT NULL DEFAULT '',
  RECURRENCE_TYPE INT NOT NULL DEFAULT 0,
  RECURRING_START_DATE DATETIME NOT NULL,
  RECURRING_END_DATE DATETIME NOT NULL,
  DAY_MASK INT NOT NULL DEFAULT 0,
  MAX_RECORDINGS INT NOT NULL DEFAULT 0,
  CONVERSION VARCHAR(255) NOT NULL DEFAULT '',
  START_TIME DATETIME NOT NULL,
  END_TIME DATETIME NOT NULL,
  PRE_PADDING INT NOT NULL DEFAULT 0,
  POST_PADDING INT NOT NULL DEFAULT 0,
  QUALITY INT NOT NULL DEFAULT 0,
  AT_COMPLETION INT NOT NULL DEFAULT 0
);

CREATE TABLE privitiaRatingRegion (rating_region SMALLINT NOT NULL, rating_region_name VARCHAR(200), version SMALLINT NOT NULL);
CREATE TABLE privitiaRatingDimension (rating_region SMALLINT NOT NULL, rating_dimension SMALLINT NOT NULL, dimension_name VARCHAR(200), graduated_scale SMALLINT NOT NULL);
CREATE TABLE privitiaRatingDimensionValues (rating_region SMALLINT NOT NULL, rating_dimension SMALLINT NOT NULL, rating_dimension_value SMALLINT NOT NULL, abbrev_rating_value VARCHAR(200), rating_value VARCHAR(200));

-- suite 1: the default suite that every new channel joins
INSERT INTO privitiaSuites (id, name, last_channel_number, description) VALUES (1, 'All Channels', 0, 'All Channels');
