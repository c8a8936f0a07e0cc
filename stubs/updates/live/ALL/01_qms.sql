CREATE TABLE IF NOT EXISTS qms_update (release text, system text, ran timestamptz DEFAULT now());
INSERT INTO qms_update (release, system) VALUES ('live', 'ALL');
