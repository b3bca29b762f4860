-- Tables of the workflow agent (connection string "Omnia") and of the notification agent
-- ("Mistic"). Applied by run.sh; every statement may run again.

CREATE TABLE IF NOT EXISTS users (
    user_id integer PRIMARY KEY,
    fullname text NOT NULL
);

-- user_status_id: 1 Available, 2 Unavailable, 3 Offline.
CREATE TABLE IF NOT EXISTS user_status (
    user_id integer PRIMARY KEY,
    user_status_id integer NOT NULL,
    expiration_time timestamp
);

CREATE TABLE IF NOT EXISTS workflow_template (
    workflow_template_id serial PRIMARY KEY,
    type_code integer NOT NULL,
    subtype_code integer NOT NULL,
    priority_level_id integer NOT NULL DEFAULT 0,
    completion_minutes integer
);

CREATE TABLE IF NOT EXISTS workflow_template_task (
    task_id serial PRIMARY KEY,
    workflow_template_id integer NOT NULL REFERENCES workflow_template,
    task_name text,
    action_id integer NOT NULL DEFAULT 0,
    details text,
    skills_required text,
    url text,
    reaction_minutes integer,
    completion_minutes integer
);

-- A template is instantiated only for situations holding all of its parameters.
CREATE TABLE IF NOT EXISTS workflow_template_parameter (
    workflow_template_id integer NOT NULL REFERENCES workflow_template,
    key text NOT NULL,
    value text NOT NULL
);

-- Possible owners of a template's workflows in an area; the lowest priority comes first.
CREATE TABLE IF NOT EXISTS user_area_template (
    user_id integer NOT NULL,
    area_id integer NOT NULL,
    workflow_template_id integer NOT NULL REFERENCES workflow_template,
    priority integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS workflow_instance (
    workflow_instance_id serial PRIMARY KEY,
    workflow_template_id integer NOT NULL REFERENCES workflow_template,
    notification_time timestamp NOT NULL,
    owner_id integer NOT NULL,
    source_type_id integer,
    source_id text,
    source_description text,
    priority_level_id integer,
    deduplication_key text,
    area_id integer,
    scheduled_htover_time timestamp,
    scheduled_htover_request text
);

CREATE TABLE IF NOT EXISTS task_instance (
    task_instance_id serial PRIMARY KEY,
    workflow_instance_id integer NOT NULL REFERENCES workflow_instance,
    task_id integer NOT NULL REFERENCES workflow_template_task,
    action_id integer,
    details text,
    skills_required text,
    action_url text,
    assignee_id integer NOT NULL,
    notification_time timestamp,
    start_time timestamp,
    end_time timestamp,
    skipped boolean NOT NULL DEFAULT false,
    result_id integer,
    note text,
    scheduled_htover_time timestamp,
    scheduled_htover_request text
);

CREATE TABLE IF NOT EXISTS user_action_log (
    user_action_log_id serial PRIMARY KEY,
    user_id integer NOT NULL,
    function_code text,
    action_type text,
    action_name text,
    parameters text,
    action_time timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS workflow_task_log (
    workflow_task_log_id serial PRIMARY KEY,
    workflow_instance_id integer NOT NULL,
    task_instance_id integer,
    user_id integer NOT NULL,
    requesting_user_id integer,
    new_user_id integer,
    request_timestamp timestamp,
    action_timestamp timestamp,
    accepted integer,
    timeout_type text
);

CREATE TABLE IF NOT EXISTS camera (
    camera_id integer PRIMARY KEY,
    latitude double precision NOT NULL,
    longitude double precision NOT NULL
);

CREATE TABLE IF NOT EXISTS traffic_light_controller (
    controller_id integer PRIMARY KEY,
    latitude double precision NOT NULL,
    longitude double precision NOT NULL
);

CREATE TABLE IF NOT EXISTS vms (
    panel_id integer PRIMARY KEY,
    latitude double precision NOT NULL,
    longitude double precision NOT NULL
);

CREATE TABLE IF NOT EXISTS corridor_panel (
    corridor_id integer NOT NULL,
    panel_id integer NOT NULL
);
