-- Registered phones among @phoneNumbers for the login module.
SELECT count(*)::int FROM bo_operation_common.user_phone WHERE phone = ANY(@phoneNumbers);
