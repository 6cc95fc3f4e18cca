"""Stand-in for Amazon S3: moto's S3 server, started as `python3 -m moto.server ARGS` would be.

moto takes an object's ACL only from request headers and ignores one sent in the request body,
which Amazon S3 honours (the SDK's PutACL sends it there); here the body's ACL is applied too.
"""
import sys

from moto.s3.responses import S3Response
from moto.server import main

original_put_object_acl = S3Response.put_object_acl


def put_object_acl(self):
    if self.body and self._acl_from_headers(self.headers) is None:
        acl = self._acl_from_body() or self.backend.get_bucket(self.bucket_name).acl
        self.backend.put_object_acl(self.bucket_name, self.parse_key_name(), acl)
        return 200, self._get_cors_headers_other(), ""
    return original_put_object_acl(self)


S3Response.put_object_acl = put_object_acl

if __name__ == "__main__":
    main(sys.argv[1:])
