-- The tables of the Dorrevio database that DataEraser reads and writes (SQLite).

CREATE TABLE machine_agents (
    id                    INTEGER PRIMARY KEY,
    user_name             TEXT NOT NULL,        -- the owner's Gallerel user
    cloud_account_id      TEXT NOT NULL,
    machine_name          TEXT,
    container_name        TEXT NOT NULL,        -- Cloud Files container of its backups
    datacenter            TEXT,                 -- region of the container; NULL: the owner's default
    host_server_type      TEXT,                 -- OpenStack
    host_server_id        TEXT,
    is_active             INTEGER NOT NULL DEFAULT 1,
    is_deleted            INTEGER NOT NULL DEFAULT 0,
    is_cloud_data_deleted INTEGER NOT NULL DEFAULT 0,
    modified_by           TEXT
);

CREATE TABLE container_audit (
    id                    INTEGER PRIMARY KEY,
    agent_id              INTEGER NOT NULL REFERENCES machine_agents (id),
    container_name        TEXT NOT NULL,
    datacenter            TEXT,
    is_cloud_data_deleted INTEGER NOT NULL,
    recorded_at           TEXT NOT NULL         -- UTC, ISO 8601
);
