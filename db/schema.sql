-- The reporting service's tables. Loaded by db/setup.sh; running it twice does no harm.
CREATE EXTENSION IF NOT EXISTS pgcrypto;

-- password_hash is crypt(password, gen_salt('bf')).
CREATE TABLE IF NOT EXISTS app_user (
    username text PRIMARY KEY,
    password_hash text NOT NULL
);

-- email_type is Daily or Weekly, the names of CloudReportingManager.EmailType.
CREATE TABLE IF NOT EXISTS report_subscription (
    account_id text,
    email text,
    email_type text
);

-- One row per account and run, holding all the account's addresses.
CREATE TABLE IF NOT EXISTS email_queue (
    id serial PRIMARY KEY,
    account_id text NOT NULL,
    email_type text NOT NULL,
    recipients text[] NOT NULL,
    queued_at timestamptz NOT NULL DEFAULT now()
);
