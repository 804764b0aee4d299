-- Registered phone numbers that the SMS module rules read (forget needs one, register refuses one).
CREATE SCHEMA IF NOT EXISTS bo_operation_common;

CREATE TABLE IF NOT EXISTS bo_operation_common.user_phone (
    phone varchar(20) PRIMARY KEY,
    owner_id varchar(64),
    created_at timestamp NOT NULL DEFAULT now()
);

INSERT INTO bo_operation_common.user_phone (phone, owner_id) VALUES ('13800000001', 'demo') ON CONFLICT DO NOTHING;
