INSERT INTO qms_update (release, system) VALUES ('live', 'EMIS');
