INSERT INTO qms_update (release, system) VALUES ('qa', 'EMIS');
