-- Example agents, for a database made from src/Dorrevio.Net/DataAccess/schema.sql. Their owners,
-- containers and host servers are in the example state of the Gallerel stand-in, stubs/Gallerel/state.json.
INSERT INTO machine_agents (id, user_name, cloud_account_id, machine_name, container_name, datacenter,
                            host_server_type, host_server_id, is_active, is_deleted) VALUES
    -- Deleted: their cloud data is to be erased
    (11, 'alice', '200001', 'laptop', 'agent_11_alicelaptop', 'DFW', NULL, NULL, 0, 1),
    (12, 'alice', '200001', 'desk', 'agent_12_alicedesk', NULL, NULL, NULL, 0, 1),        -- owner's default region
    (13, 'alice', '200001', 'server', 'agent_13_aliceserver', 'ORD', NULL, NULL, 0, 1),
    (14, 'alice', '200001', 'gone', 'agent_14_alicegone', 'DFW', NULL, NULL, 0, 1),       -- its container never was
    (21, 'bob', '200002', 'pc', 'agent_21_bobpc', 'ORD', NULL, NULL, 0, 1),
    (22, 'bob', '299999', 'old', 'agent_22_bobold', 'ORD', NULL, NULL, 0, 1),             -- not bob's account
    (31, 'carol', '200003', 'pc', 'agent_31_carolpc', 'DFW', NULL, NULL, 0, 1),           -- carol is disabled
    (41, 'dave', '200004', 'pc', 'agent_41_davepc', 'DFW', NULL, NULL, 0, 1),             -- dave is unknown
    -- Inactive: deleted where their host server is gone
    (15, 'alice', '200001', 'vm', 'agent_15_alicevm', 'DFW', 'OpenStack', 'srv-alice-1', 0, 0),
    (16, 'alice', '200001', 'oldvm', 'agent_16_aliceoldvm', 'DFW', 'OpenStack', 'srv-alice-2', 0, 0),
    (32, 'carol', '200003', 'vm', 'agent_32_carolvm', 'DFW', 'OpenStack', 'srv-carol-2', 0, 0),
    -- Active
    (17, 'alice', '200001', 'nas', 'agent_17_alicenas', 'DFW', 'OpenStack', 'srv-alice-3', 1, 0);
